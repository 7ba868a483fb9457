// The start: the setups of the scenes the game loads by name, and the prefabs and assets it loads by path.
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
    }
}
