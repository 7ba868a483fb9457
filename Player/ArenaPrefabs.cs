// The start: what the arena levels load and read (the first arena's background, enemy waves and timer; the arena HUD's parts).
using UnityEngine;
using UnityEngine.UI;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the first arena's pieces: its blank background, an arena
    /// enemy spawner (the armed enemy with a score and a time bonus) and, on the SceneScript_e1_a1_ringhiera
    /// prefab, the starting time and the wave blocks; and fills the arena HUD with the parts UI_ArenaHUD reads.
    /// </summary>
    public static class ArenaPrefabs
    {
        public const string ENEMY_SPAWNER = FootPrefabs.SPAWNERS + "spawner_enemy_arena";

        static bool registered;
        static UI_TimerDeltaText timeText, pointsText;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            // 20 x 8 units, as the level's bounds.
            FootPrefabs.Background("e1_a1_ringhiera", 1280);

            CharacterData enemy = Object.Instantiate(Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + "spawner_enemy").characterData);
            enemy.name = "enemy_arena";
            enemy.arena_score = 10;
            enemy.arena_timeBonus = 2f;
            FootPrefabs.Spawner(ENEMY_SPAWNER, enemy, CharacterInput.ControllerMode.AI);
            CharacterSpawner spawner = Resources.Load<CharacterSpawner>(ENEMY_SPAWNER);

            // Two enemies a wave, one from each side; after two waves the next block is the endless one
            // (80 in 100), else the opening again.
            ArenaPatternData waves = ScriptableObject.CreateInstance<ArenaPatternData>();
            waves.name = "e1_a1_ringhiera_patterns";
            waves.namedSpawnPositions = new[]
            {
                new ArenaPatternData.NamedSpawnerEntry { spawnerName = "Left", position = new Vector2(-4f, -1f) },
                new ArenaPatternData.NamedSpawnerEntry { spawnerName = "Right", position = new Vector2(4f, -1f) },
            };
            waves.blocks = new[]
            {
                new ArenaPatternData.ArenaBlockInfo
                {
                    blockName = "opening",
                    nextBlocks = new[] { new ArenaPatternData.ArenaBlockInfo.NextBlock { blockName = "endless", probability = 0.8f } },
                    patterns = new[] { Pattern("pair", 2f, spawner, 1) },
                },
                new ArenaPatternData.ArenaBlockInfo
                {
                    blockName = "endless",
                    nextBlocks = new ArenaPatternData.ArenaBlockInfo.NextBlock[0],
                    patterns = new[] { Pattern("waves", -1f, spawner, 2) },
                },
            };
            waves.blocks[1].patterns[0].increasingDifficulty = true;

            ArenaScript arena = Resources.Load<SceneScript_e1_a1_ringhiera>("Prefabs/Game Logic/SceneScripts/SceneScript_e1_a1_ringhiera");
            arena.patternData = waves;
            arena.startingTime = 30f;

            timeText = DeltaText("DeltaTimeText");
            pointsText = DeltaText("DeltaScoreText");
        }

        /// <summary>A wave of count enemies from the left, then count from the right, repeated (-1: for ever).</summary>
        static ArenaPatternData.ArenaPatternInfo Pattern(string name, float repetitions, CharacterSpawner spawner, int count)
        {
            return new ArenaPatternData.ArenaPatternInfo
            {
                signature = ArenaPatterns.PatternSignature.CycleEnemies,
                patternName = name,
                repetitions = repetitions,
                intervalDelay = 1f,
                pickableOnStart = new ArenaPatternData.ArenaPickableInfo[0],
                pickableOnEnd = new ArenaPatternData.ArenaPickableInfo[0],
                spawners = new[]
                {
                    new ArenaPatternData.ArenaSpawnInfo { spawner = spawner, namedSpawner = "Left", count = count, intervalDelay = 1f },
                    new ArenaPatternData.ArenaSpawnInfo { spawner = spawner, namedSpawner = "Right", count = count, intervalDelay = 1f },
                },
            };
        }

        /// <summary>
        /// The HUD's parts: the timer's minutes, seconds and hundredths, the score, the pools of the time and
        /// points popups, and the hidden game-over screen with its buttons and score rows.
        /// </summary>
        public static UI_ArenaHUD HUD(UI_ArenaHUD hud)
        {
            GameObject timer = UI(hud.gameObject, "Timer");
            hud.timer = new[] { Label(timer, "Minutes"), Label(timer, "Seconds"), Label(timer, "Hundredths") };
            hud.score = Label(hud.gameObject, "Score");
            hud.deltaTimeText = Pool(hud.gameObject, "DeltaTime", timeText);
            hud.deltaScoreText = Pool(hud.gameObject, "DeltaScore", pointsText);

            hud.gameOverScreen = UI(hud.gameObject, "GameOver");
            hud.gameOverScreen.SetActive(false);
            hud.gameOverScreen.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            GameObject scoreList = UI(hud.gameOverScreen, "ScoreList");
            Label(UI(scoreList, "Button_Quit"), "Label");
            Label(UI(scoreList, "Button_Retry"), "Label");
            GameObject list = UI(scoreList, "List");
            Label(list, "GameOverReason");
            foreach (string row in new[] { "0", "1", "2", "3" })
            {
                GameObject line = UI(list, row);
                Label(line, "Text");
                Label(line, "Value");
            }
            return hud;
        }

        /// <summary>A popup prefab: a text that drifts up and fades, back to its pool.</summary>
        static UI_TimerDeltaText DeltaText(string name)
        {
            GameObject go = Prefab("Prefabs/UI/" + name);
            go.AddComponent<RectTransform>();
            Text text = go.AddComponent<Text>();
            UI_TimerDeltaText delta = go.AddComponent<UI_TimerDeltaText>();
            delta.label = text;
            return delta;
        }

        static GameobjectPool Pool(GameObject parent, string name, PooledObject prefab)
        {
            GameobjectPool pool = UI(parent, name).AddComponent<GameobjectPool>();
            pool.prefab = prefab;
            return pool;
        }

        static Text Label(GameObject parent, string name)
        {
            return UI(parent, name).AddComponent<Text>();
        }
    }
}
