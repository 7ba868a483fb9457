// The start: the AI-driven characters the level data places (an armed enemy, a scripted walker) and their pattern data.
using System.Linq;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Runtime;
using UnityEngine;
using static Player.Scenes;

namespace Player
{
    /// <summary>
    /// Registers, in their plainest working form, the spawners of characters with a brain: an enemy with a
    /// pistol that holds cover and fires a one-second pattern in its combat behaviours, the two bosses with their brains,
    /// and an idle walker for scene scripts to send to a point.
    /// </summary>
    public static class FootAIPrefabs
    {
        public static void Register(WeaponData pistol)
        {
            AI_PatternData fire = ScriptableObject.CreateInstance<AI_PatternData>();
            fire.name = "fire";
            fire.signatures = new[] { new PatternActionSignature { duration = 1f } };

            CharacterData enemy = FootPrefabs.Data("enemy", pistol, CharacterData.ArtificialIntelligenceBrain.Enemy);
            enemy.factionID = AIFactions.ENEMIES_1;
            enemy.allowedPatterns = new[] { MovementBehaviours.DefendPosition, MovementBehaviours.KeepCover, MovementBehaviours.AttackStance, MovementBehaviours.CombatStance }
                .Select(behaviour => new CharacterData.AllowedPatterns { movemenBehaviour = behaviour, AIPatterns = new[] { fire }, patternCooldown = 1f }).ToArray();
            // It holds its ground: it takes cover or defends its position rather than advancing or backing off.
            enemy.forbiddenBehaviours = new[] { MovementBehaviours.AttackStance, MovementBehaviours.CombatStance };
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_enemy", enemy, CharacterInput.ControllerMode.AI);

            // The two bosses: the enemy's gun and patterns, each with its own brain.
            foreach (var (name, brain) in new[] { ("boss01", CharacterData.ArtificialIntelligenceBrain.Boss01), ("boss02", CharacterData.ArtificialIntelligenceBrain.Boss02) })
            {
                CharacterData boss = FootPrefabs.Data(name, pistol, brain);
                boss.factionID = AIFactions.ENEMIES_1;
                boss.allowedPatterns = enemy.allowedPatterns;
                FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_" + name, boss, CharacterInput.ControllerMode.AI);
            }

            CharacterData idle = FootPrefabs.Data("idle", null, CharacterData.ArtificialIntelligenceBrain.Idle);
            idle.factionID = AIFactions.CIVILIAN;
            FootPrefabs.Spawner(FootPrefabs.SPAWNERS + "spawner_idle", idle, CharacterInput.ControllerMode.AI);
        }
    }
}
