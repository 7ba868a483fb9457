/*
 * Jail arena script: Start runs the shared foot-scene initialization, and InitialSetup turns every
 * object found under the name guard into a seated figure with no tag, no coarse or foot collision
 * and scripted control. The MiniBoss coroutine spawns a boss from the minibossSpawner prefab below
 * the arena, ties its death to the arena score and shows its health bar. Once the boss dies it
 * sets the jail boss achievement and then hides the boss.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Random = UnityEngine.Random;


    public class SceneScript_e1_a2_carcere : ArenaScript
    {
#pragma warning disable 0219, 0414

		public CharacterSpawner minibossSpawner;

#pragma warning restore 0219, 0414

        // Use this for initialization
        IEnumerator Start()
        {
            // Set camera limits
            yield return base.Initialize(Globals.SceneType.FootScene);
        }

        protected override IEnumerator InitialSetup()
        {
            // Setup sitting guards
            GameObject[] guards = FindObjectsByName("guard", "guard");
            foreach (GameObject guard in guards)
            {
                // Disable physics
                CharacterInput npc = guard.GetComponent<CharacterInput>();
                // Objects named guard that have no CharacterInput are left as they are.
                if (npc != null)
                {
                    npc.tag = Globals.TagDictionary.UNTAGGED;
                    npc.coarseCollider.enabled = false;
                    npc.EnableFootCollision(false);
                    npc.SwitchToScriptedMode();
                }
            }
            yield return null;
        }

        IEnumerator MiniBoss()
        {
            // Wait
            yield return new WaitForSeconds(2f);

            // Music
            MusicPlayer.instance.PlayMusic(MusicPlayer.CurrentMusicName);

            // Get some space and spawn a character
            CharacterSpawner bossSpawner = Instantiate(minibossSpawner, new Vector3(0f, mapEngine.backgroundBounds.bounds.min.y - 2f), Quaternion.identity, mapEngine.objectsRoot.transform);
            yield return null;
            // The spawner sits 2 units below the bottom of the background bounds, so with a bottom
            // at y -3 it starts at y -5, and the entrance gets an offset of 4 units upward.
            HandleForcedEnemyWalkEntrance(bossSpawner, new Vector2(0f, 4f));
            GameCharacter boss = bossSpawner.SpawnSingle();
            boss.OnDeath += arenaScore.RegisterKill;
            boss.CharacterInput.SetOvelayColor(new Color(1f, 0.9f, 0.9f, 1f));

            // Show boss health bar
            GameUI.instance.root_BossHealthBars.ShowBar(string.Empty, boss);

            // Stop if dead
            while (boss.Health.HitPoints > 0)
                yield return null;

            // Done
            StatsAndAchievements.StatsManager.SetAchievementStatus(StatsAndAchievements.AchievementDictionary.IDs.BOSS_KILL_ARENA_JAIL, true);

            // Game ends
            yield return new WaitForSeconds(3f);
            // After the three-second pause the boss is only deactivated, not destroyed.
            boss.gameObject.SetActive(false);
        }
    }
