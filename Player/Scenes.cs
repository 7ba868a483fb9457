// The start: the setups of the scenes the game loads by name, and the prefabs and assets it loads by path.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>Registers each scene's setup and the prefabs and assets that the code loads by path.</summary>
    public static class Scenes
    {
        static readonly List<GameObject> roots = new List<GameObject>();

        public static void RegisterAll()
        {
            MenuScenes.Register();
            FootScenes.Register();
            ArenaPrefabs.Register();
            ComicAssets.Register();
            ChaseScenes.Register();
            Chapter0.Register();
            Chapter1.Register();
            Chapter2.Register();
            Chapter3.Register();
            Chapter4.Register();
            Chapter5.Register();
            Chapter6.Register();
            Chapter7.Register();
            Chapter8.Register();
        }

        /// <summary>Builds a scene's roots inactive, so every field is set before Awake, then wakes them in order, as a scene load does.</summary>
        internal static void Build(Action setup)
        {
            roots.Clear();
            setup();
            foreach (GameObject root in roots) root.SetActive(true);
        }

        /// <summary>A scene root, inactive until the setup has set everything under it.</summary>
        internal static GameObject Root(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            roots.Add(go);
            return go;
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

        /// <summary>A prefab (named as the path's last part, unless named): registered first, so its components never run in the live scene.</summary>
        internal static GameObject Prefab(string path, string name = null)
        {
            var go = new GameObject(name ?? path.Substring(path.LastIndexOf('/') + 1));
            Resources.Register(path, go);
            return go;
        }

        /// <summary>The label shows the term "menu/" + id in the current language, through LabelLocalizer as the menus' labels do.</summary>
        internal static Text Term(Text label, string id)
        {
            label.gameObject.AddComponent<LabelLocalizer>().localizationID = id;
            return label;
        }

        /// <summary>The registered prefab of the scene script T.</summary>
        internal static T Script<T>() where T : SceneScript
        {
            return Resources.Load<T>("Prefabs/Game Logic/SceneScripts/" + typeof(T).Name);
        }

        /// <summary>A text label child of parent.</summary>
        internal static Text Label(Component parent, string name)
        {
            return UI(parent.gameObject, name).AddComponent<Text>();
        }

        /// <summary>A pool child that makes its items from the prefab on demand.</summary>
        internal static GameobjectPool Pool(GameObject parent, string name, PooledObject prefab)
        {
            GameobjectPool pool = Child(parent, name).AddComponent<GameobjectPool>();
            pool.prefab = prefab;
            return pool;
        }

        /// <summary>The "Main Camera" root, tagged as the engine's main camera.</summary>
        internal static Camera MainCamera()
        {
            GameObject camera = Root("Main Camera");
            camera.tag = "MainCamera";
            return camera.AddComponent<Camera>();
        }

        /// <summary>The BulletManager root with its bullet, molotov, grenade and chase grenade pools.</summary>
        internal static BulletManager Bullets()
        {
            GameObject bulletsObject = Root("BulletManager");
            var bullets = bulletsObject.AddComponent<BulletManager>();
            bullets.dontDestroyOnLoad = false;
            bullets.bulletPool = Pool(bulletsObject, "Bullets", FootPrefabs.Bullet);
            bullets.molotovPool = Pool(bulletsObject, "Molotovs", FootPrefabs.Molotov);
            bullets.grenadePool = Pool(bulletsObject, "Grenades", FootPrefabs.Grenade);
            bullets.extraPool = Pool(bulletsObject, "Extra", FootPrefabs.GrenadeChase);
            return bullets;
        }

        /// <summary>The SpriteFX root with a pool for each effect type, found by name ("HitEffects/BloodSpray" for HitEffect_BloodSpray and so on).</summary>
        internal static SpriteFX SpriteEffects()
        {
            GameObject spriteFXObject = Root("SpriteFX");
            var spriteFX = spriteFXObject.AddComponent<SpriteFX>();
            spriteFX.dontDestroyOnLoad = false;
            foreach (SpriteFX.FXType type in Enum.GetValues(typeof(SpriteFX.FXType)))
                if (type != SpriteFX.FXType.None) FXPool(spriteFXObject, type.ToString(), FootPrefabs.Effect(type));
            return spriteFX;
        }

        /// <summary>An effect pool at the path its type names: "HitEffect_BulletHit" is "HitEffects/BulletHit".</summary>
        internal static void FXPool(GameObject owner, string type, PooledObject prefab)
        {
            int split = type.IndexOf('_');
            string group = type.Substring(0, split) + "s";
            Transform groupObject = owner.transform.Find(group) ?? Child(owner, group).transform;
            Pool(groupObject.gameObject, type.Substring(split + 1), prefab);
        }
    }
}
