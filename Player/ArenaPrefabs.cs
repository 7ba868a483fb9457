// The start: what the arena levels load and read (their backgrounds, enemy waves and timers, the jail's mini-boss, the docks' boat, the metro; the arena HUD's parts).
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the arenas' pieces: each arena's blank background and, on its
    /// SceneScript_e1_aN prefab, the starting time and the wave blocks; an arena enemy spawner (the armed enemy with
    /// a score and a time bonus), the jail's mini-boss, the docks' boat with its passengers and the metro's wagons;
    /// and fills the arena HUD with the parts UI_ArenaHUD reads.
    /// </summary>
    public static class ArenaPrefabs
    {
        static bool registered;
        static UI_TimerDeltaText timeText, pointsText;

        public static void Register()
        {
            if (registered) return;
            registered = true;

            CharacterSpawner spawner = ArenaSpawner("spawner_enemy", "enemy_arena", 10, 2f);
            Arena<SceneScript_e1_a1_ringhiera>("e1_a1_ringhiera", spawner);
            // The mini-boss walks in after the opening: the script places a copy of his spawner and spawns him itself, so
            // the copy waits (triggered).
            SceneScript_e1_a2_carcere jail = Arena<SceneScript_e1_a2_carcere>("e1_a2_carcere", spawner, "MiniBoss");
            jail.minibossSpawner = ArenaSpawner("spawner_boss01", "miniboss_arena", 100, 10f);
            jail.minibossSpawner.triggered = true;
            Arena<SceneScript_e1_a3_darsena>("e1_a3_darsena", spawner, "SpawnGumboat");
            Gumboat(spawner);
            Arena<SceneScript_e1_a4_metro>("e1_a4_metro", spawner);
            // A train crosses, then one stops and lets out four of its six enemies.
            Arena<SceneScript_e1_a5_metro>("e1_a5_metro", spawner, "MetroCrossing", "MetroEnemiesArrival").metroSpawners = Enumerable.Repeat(spawner, 6).ToArray();
            Metro();
            Arena<SceneScript_e1_a6_colonne>("e1_a6_colonne", spawner);

            timeText = DeltaText("DeltaTimeText");
            pointsText = DeltaText("DeltaScoreText");
        }

        /// <summary>A copy of the spawner's character worth score points and bonus seconds a kill, as spawner_NAME_arena.</summary>
        static CharacterSpawner ArenaSpawner(string source, string name, int score, float bonus)
        {
            CharacterData character = Object.Instantiate(Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + source).characterData);
            character.name = name;
            character.arena_score = score;
            character.arena_timeBonus = bonus;
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + source + "_arena", character, CharacterInput.ControllerMode.AI);
            return Resources.Load<CharacterSpawner>(FootPrefabs.SPAWNERS + source + "_arena");
        }

        /// <summary>
        /// The arena's background (20 x 8 units, as the level's bounds) and, on its scene script prefab, its 30 seconds
        /// and its waves: two enemies a wave, one from each side; after two waves the next block (80 in 100, else the
        /// opening again) runs the arena's routines once each, in turn, when it has any; then the endless block.
        /// </summary>
        static T Arena<T>(string level, CharacterSpawner spawner, params string[] routines) where T : ArenaScript
        {
            FootPrefabs.Background(level, 1280);

            ArenaPatternData waves = ScriptableObject.CreateInstance<ArenaPatternData>();
            waves.name = level + "_patterns";
            waves.namedSpawnPositions = new[]
            {
                new ArenaPatternData.NamedSpawnerEntry { spawnerName = "Left", position = new Vector2(-4f, -1f) },
                new ArenaPatternData.NamedSpawnerEntry { spawnerName = "Right", position = new Vector2(4f, -1f) },
            };
            ArenaPatternData.ArenaBlockInfo opening = Block("opening", Pattern("pair", 2f, spawner, 1));
            opening.nextBlocks = new[] { new ArenaPatternData.ArenaBlockInfo.NextBlock { blockName = routines.Length > 0 ? "routines" : "endless", probability = 0.8f } };
            ArenaPatternData.ArenaBlockInfo endless = Block("endless", Pattern("waves", -1f, spawner, 2));
            endless.patterns[0].increasingDifficulty = true;
            waves.blocks = routines.Length > 0 ? new[] { opening, Block("routines", routines.Select(Routine).ToArray()), endless } : new[] { opening, endless };

            T arena = Resources.Load<T>("Prefabs/Game Logic/SceneScripts/" + typeof(T).Name);
            arena.patternData = waves;
            arena.startingTime = 30f;
            return arena;
        }

        /// <summary>A block of the patterns; with no next blocks, the one after it in the list comes next (the last repeats).</summary>
        static ArenaPatternData.ArenaBlockInfo Block(string name, params ArenaPatternData.ArenaPatternInfo[] patterns)
        {
            return new ArenaPatternData.ArenaBlockInfo { blockName = name, nextBlocks = new ArenaPatternData.ArenaBlockInfo.NextBlock[0], patterns = patterns };
        }

        /// <summary>A wave of count enemies from the left, then count from the right, repeated (-1: for ever).</summary>
        static ArenaPatternData.ArenaPatternInfo Pattern(string name, float repetitions, CharacterSpawner spawner, int count)
        {
            ArenaPatternData.ArenaPatternInfo pattern = Routine(name);
            pattern.signature = ArenaPatterns.PatternSignature.CycleEnemies;
            pattern.repetitions = repetitions;
            pattern.intervalDelay = 1f;
            pattern.spawners = new[]
            {
                new ArenaPatternData.ArenaSpawnInfo { spawner = spawner, namedSpawner = "Left", count = count, intervalDelay = 1f },
                new ArenaPatternData.ArenaSpawnInfo { spawner = spawner, namedSpawner = "Right", count = count, intervalDelay = 1f },
            };
            return pattern;
        }

        /// <summary>The arena script's coroutine of that name, run once.</summary>
        static ArenaPatternData.ArenaPatternInfo Routine(string name)
        {
            return new ArenaPatternData.ArenaPatternInfo
            {
                signature = ArenaPatterns.PatternSignature.InvokeRoutine,
                patternName = name,
                pickableOnStart = new ArenaPatternData.ArenaPickableInfo[0],
                pickableOnEnd = new ArenaPatternData.ArenaPickableInfo[0],
                spawners = new ArenaPatternData.ArenaSpawnInfo[0],
            };
        }

        /// <summary>The docks' boat (3 x 1 units), spawner_vehicle_gumboat's: it sails on with two armed passengers aboard.</summary>
        static void Gumboat(CharacterSpawner passenger)
        {
            GameObject boat = Prefab("Prefabs/Vehicles/gumboat", "gumboat");
            VehicleInput input = boat.AddComponent<VehicleInput>();
            boat.GetComponent<Rigidbody2D>().isKinematic = true;
            input.speed = 1.5f;
            input.renderer_body = boat.AddComponent<SpriteRenderer>();
            input.renderer_body.sprite = Sprite.Create(new Texture2D(192, 64), new Rect(0f, 0f, 192f, 64f), new Vector2(0.5f, 0.5f), 64f);
            input.passengerSpawners = new[] { -0.75f, 0.75f }.Select(x =>
            {
                CharacterSpawner seat = Child(boat, "Passenger").AddComponent<CharacterSpawner>();
                seat.transform.localPosition = new Vector3(x, 0.3f, 0f);
                FootPrefabs.Fill(seat, passenger.characterData, CharacterInput.ControllerMode.AI);
                seat.alreadyAwareOfPlayer = seat.gunAlreadyDrawn = true;
                return seat;
            }).ToArray();
            Prefab(FootPrefabs.SPAWNERS + "spawner_vehicle_gumboat").AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { input };
        }

        /// <summary>
        /// A metro wagon, spawner_vehicle_metro's: its "Body" 8 x 2 units, its foot a solid box that moves the
        /// characters it runs into (a kinematic body), its front door opening while the script sets OpenDoor_Front.
        /// </summary>
        static void Metro()
        {
            GameObject wagon = Prefab("Prefabs/Vehicles/metro_wagon", "metro_wagon");
            VehicleInput input = wagon.AddComponent<VehicleInput>();
            wagon.GetComponent<Rigidbody2D>().isKinematic = true;
            wagon.AddComponent<Animator>().runtimeAnimatorController = Controllers.VehicleDoorBool;
            BoxCollider2D foot = wagon.AddComponent<BoxCollider2D>();
            foot.size = new Vector2(8f, 0.6f);
            input.footCollider = foot;
            input.renderer_body = Child(wagon, "Body").AddComponent<SpriteRenderer>();
            input.renderer_body.sprite = Sprite.Create(new Texture2D(512, 128), new Rect(0f, 0f, 512f, 128f), new Vector2(0.5f, 0f), 64f);
            Prefab(FootPrefabs.SPAWNERS + "spawner_vehicle_metro").AddComponent<VehicleSpawner>().vehiclePrefabs = new[] { input };
        }

        /// <summary>
        /// The HUD's parts: the timer's minutes, seconds and hundredths, the score, the pools of the time and
        /// points popups, and the hidden game-over screen with its buttons and score rows.
        /// </summary>
        public static UI_ArenaHUD HUD(UI_ArenaHUD hud)
        {
            Transform timer = UI(hud.gameObject, "Timer").transform;
            hud.timer = new[] { Label(timer, "Minutes"), Label(timer, "Seconds"), Label(timer, "Hundredths") };
            hud.score = Label(hud, "Score");
            hud.deltaTimeText = Pool(hud.gameObject, "DeltaTime", timeText);
            hud.deltaScoreText = Pool(hud.gameObject, "DeltaScore", pointsText);

            hud.gameOverScreen = UI(hud.gameObject, "GameOver");
            hud.gameOverScreen.SetActive(false);
            hud.gameOverScreen.AddComponent<Animator>().runtimeAnimatorController = Controllers.Generic;
            GameObject scoreList = UI(hud.gameOverScreen, "ScoreList");
            Label(UI(scoreList, "Button_Quit").transform, "Label");
            Label(UI(scoreList, "Button_Retry").transform, "Label");
            GameObject list = UI(scoreList, "List");
            Label(list.transform, "GameOverReason");
            foreach (string row in new[] { "0", "1", "2", "3" })
            {
                Transform line = UI(list, row).transform;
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
    }
}
