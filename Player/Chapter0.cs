// The start: what story chapter 0 (the bar, e1_l0_0_bar to e1_l0_4_bar) loads and reads beyond the foot scene's common pieces.
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the props the chapter's scripts move: the passer-by.
    /// </summary>
    public static class Chapter0
    {
        public const string WALKER = "Prefabs/Props/npc_walker";

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // A passer-by the script walks off the map: a prop (no body, so the map's edges do not hold it), its walk a loop.
            Prefab(WALKER).AddComponent<MapObject>().gameObject.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
        }
    }
}
