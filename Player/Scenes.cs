// The start: the setups of the scenes the game loads by name, and the prefabs and assets it loads by path.
using UnityEngine;

namespace Player
{
    /// <summary>Registers each scene's setup and the prefabs and assets that the code loads by path.</summary>
    public static class Scenes
    {
        public static void RegisterAll()
        {
            MenuScenes.Register();
            FootScenes.Register();
            ArenaPrefabs.Register();
            ComicAssets.Register();
            ChaseScenes.Register();
        }

        /// <summary>A child object of parent.</summary>
        internal static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        internal static GameObject UI(GameObject parent, string name)
        {
            GameObject go = Child(parent, name);
            go.AddComponent<RectTransform>();
            return go;
        }

        /// <summary>A prefab: registered first, so its components never run in the live scene.</summary>
        internal static GameObject Prefab(string path, string name)
        {
            var go = new GameObject(name);
            Resources.Register(path, go);
            return go;
        }

        /// <summary>A pool child that makes its items from the prefab on demand.</summary>
        internal static GameobjectPool Pool(GameObject parent, string name, PooledObject prefab)
        {
            GameobjectPool pool = Child(parent, name).AddComponent<GameobjectPool>();
            pool.prefab = prefab;
            return pool;
        }
    }
}
