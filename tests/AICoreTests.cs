// Tests: the AI core (001) through its own classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using ArtificialIntelligence.Core;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Utils;
using Xunit;

/// <summary>
/// The AI core through its own classes: brains deciding, paths, cover, patterns.
/// Faction 0 is the brains', faction 1 the enemy's; grid cell [w, h] sits at (w, -h).
/// </summary>
public class AICoreTests
{
    /// <summary>
    /// Id of the single enemy, placed in faction 1 by State and used as the key of every
    /// AwarnessMap entry the tests set.
    /// </summary>
    const int ENEMY = 99;

    static Position P(float x, float y) => new Position { x = x, y = y };

    /// <summary>
    /// Grid as the map engine builds it: 8 neighbours, Euclidean weights; blocked cells stay empty.
    /// </summary>
    static MovementMatrix Grid(int width, int height, params (int w, int h)[] blocked)
    {
        MovementMatrix m = new MovementMatrix(width, height, false, 0, 0, 1, 1);
        for (int h = 0; h < height; h++)
            for (int w = 0; w < width; w++)
            {
                // A blocked cell gets no vertex, so its Matrix slot stays null and the null check
                // below keeps neighbours from linking to it.
                if (blocked.Contains((w, h)))
                    continue;
                // Rows run down the y axis, so cell [3, 2] sits at (3, -2).
                MovementVertex v = new MovementVertex(w, -h);
                m.AddVertex(v, w, h);
                // Filling row by row, only the left, upper-left, upper and upper-right neighbours
                // exist yet. Each adjacent pair is therefore linked once, and later cells linking
                // back complete all eight directions.
                foreach ((int dw, int dh) in new[] { (-1, 0), (-1, -1), (0, -1), (1, -1) })
                {
                    int nw = w + dw, nh = h + dh;
                    // Since dh is never positive, only nh >= 0 needs checking; the weight is 1 for
                    // a side step and about 1.414 for a diagonal.
                    if (nw >= 0 && nw < width && nh >= 0 && m.Matrix[nw, nh] != null)
                        m.AddEdge(m.Matrix[nw, nh], v, PositionHelper.CalculateDistance(m.Matrix[nw, nh].Position, v.Position));
                }
            }
        // Run only after every vertex and edge is in place, the same call the round-trip test
        // makes after loading the XML.
        m.DeserializationPostProcess();
        return m;
    }

    /// <summary>
    /// Marks cells as cover shielding toward +x, then refreshes the cover cache.
    /// </summary>
    static MovementMatrix Cover(MovementMatrix m, params (int w, int h)[] cells)
    {
        // The last argument, w * 10 + h, differs for each cell while h stays below 10; for
        // example, cell (2, 1) gets 21.
        foreach ((int w, int h) in cells)
            m.Matrix[w, h].SetCoverAngle(-0.6f, 0.6f, 0.5f, w * 10 + h);
        m.DeserializationPostProcess();
        return m;
    }

    static MovementGameState State(MovementMatrix m, Position enemy, params (int id, Position at)[] allies)
    {
        // Factions 0 and 1 are each other's enemies, and each is allied only with itself.
        MovementGameState gs = new MovementGameState
        {
            movementMatrix = m,
            factionMatrix_Enemies = new bool[,] { { false, true }, { true, false } },
            factionMatrix_Allies = new bool[,] { { true, false }, { false, true } },
        };
        // A brain is listed in faction 0 only when passed as an ally; ToDictionary throws if two
        // allies share an id.
        gs.factionPositions[0] = allies.ToDictionary(a => a.id, a => a.at);
        gs.factionPositions[1] = new Dictionary<int, Position> { { ENEMY, enemy } };
        return gs;
    }

    /// <summary>
    /// Two executor ticks: one evaluation, plus the pass a fresh change skips.
    /// </summary>
    static MovementBehaviours Tick(AIBrain brain, Position at, MovementGameState gs)
    {
        // Each result is written back before the next call, so the second call starts from the
        // behaviour the first one chose.
        for (int i = 0; i < 2; i++)
            brain.MovementBehaviour = brain.CalculateMovementBehaviourChange(at.x, at.y, 10, 0, 0, gs);
        return brain.MovementBehaviour;
    }

    static ActionPattern FirePattern(int actions, float cooldown, bool allowChange = true)
    {
        ActionPattern pattern = new ActionPattern { patternCooldown = cooldown, allowMovementBehaviourChange = allowChange };
        // Every action has duration 0, and the pattern test expects each ExecutePattern call to
        // shoot once and advance stepIndex by one.
        for (int i = 0; i < actions; i++)
            pattern.Actions.Add(new PatternActionSignature { duration = 0f }.CreateAction());
        return pattern;
    }

    /// <summary>
    /// With DefaultMovementBehaviour set to Roam, awareness 1.0 expects DefendPosition, 0.8
    /// SeekEnemy, 0.5 Roam (the value given as default) and 0 StandStill.
    /// </summary>
    [Theory]
    [InlineData(1.0f, MovementBehaviours.DefendPosition)]
    [InlineData(0.8f, MovementBehaviours.SeekEnemy)]
    [InlineData(0.5f, MovementBehaviours.Roam)]
    [InlineData(0.0f, MovementBehaviours.StandStill)]
    public void EnemyBrainReactsToItsAwarenessOfTheEnemy(float awareness, MovementBehaviours expected)
    {
        EnemyBrain brain = new EnemyBrain(1, 0, 1, P(0, 0)) { DefaultMovementBehaviour = MovementBehaviours.Roam };
        brain.AwarnessMap[ENEMY] = awareness;

        Assert.Equal(expected, Tick(brain, P(0, 0), State(Grid(3, 3), P(5, 0))));
    }

    [Theory]
    [InlineData(3f, MovementBehaviours.CombatStance)]
    [InlineData(6f, MovementBehaviours.DefendPosition)]
    public void EnemyBrainInCoverTurnsToFightOnlyAClosingEnemy(float enemyDistance, MovementBehaviours expected)
    {
        EnemyBrain brain = new EnemyBrain(1, 0, 1, P(0, 0));
        // The brain starts already defending on cell (0, 0), the only cover cell. An enemy 3 away
        // expects CombatStance, while one 6 away leaves DefendPosition unchanged.
        brain.MovementBehaviour = MovementBehaviours.DefendPosition;

        Assert.Equal(expected, Tick(brain, P(0, 0), State(Cover(Grid(2, 2), (0, 0)), P(enemyDistance, 0))));
    }

    [Fact]
    public void Boss01HoldsCoverAndDefendsWhenTheEnemyComesClose()
    {
        MovementMatrix m = Cover(Grid(4, 2), (0, 0));
        Boss01Brain boss = new Boss01Brain(1, 0, 1, P(0, 0));

        // The same boss and graph are reused throughout. The enemy at 5 gives KeepCover and at 1
        // gives DefendPosition; moving it back to 3 returns KeepCover, so DefendPosition does not
        // stick once the enemy withdraws.
        Assert.Equal(MovementBehaviours.KeepCover, Tick(boss, P(0, 0), State(m, P(5, 0))));
        Assert.Equal(MovementBehaviours.DefendPosition, Tick(boss, P(0, 0), State(m, P(1, 0))));
        Assert.Equal(MovementBehaviours.KeepCover, Tick(boss, P(0, 0), State(m, P(3, 0))));
        // Off cover with nowhere to go, the boss attacks.
        Assert.Equal(MovementBehaviours.AttackStance, Tick(new Boss01Brain(1, 0, 2, P(3, -1)), P(3, -1), State(m, P(5, 0))));
    }

    [Theory]
    [InlineData(-5f, 1.3f)]
    [InlineData(5f, -1.5f)]
    public void Boss02ChangesToTheSideAwayFromTheEnemy(float enemyX, float expectedX)
    {
        MovementGameState gs = State(Grid(2, 2), P(enemyX, 0));
        Boss02Brain boss = new Boss02Brain(1, 0, 1, P(0, 0));

        // This first call runs under the starting behaviour; the tick must then choose
        // LookForCover, and the second call builds a one-vertex path.
        boss.CalculateMovement(0, 0, 0.3f, 10, 0, 0, gs);
        Assert.Equal(MovementBehaviours.LookForCover, Tick(boss, P(0, 0), gs));
        boss.CalculateMovement(0, 0, 0.3f, 10, 0, 0, gs);

        // The vertex lies on the side opposite the enemy: an enemy at x = -5 gives x = 1.3, and
        // one at x = 5 gives -1.5, compared to three decimals.
        Assert.Equal(expectedX, boss.CurrentMovementPath.Single().Position.x, 3);
    }

    [Fact]
    public void Boss02DuckingSidekickShootsOnlyWhileItSeesTheEnemy()
    {
        MovementGameState gs = State(Grid(2, 2), P(5, 0));
        Boss02Brain sidekick = new Boss02Brain(1, 0, 1, P(0, 0), new[] { "sidekick", "ducking" });

        // With no awareness entry the sidekick keeps cover. Full awareness 1 expects AttackStance,
        // and dropping back to 0.5 returns it to KeepCover.
        Assert.Equal(MovementBehaviours.KeepCover, Tick(sidekick, P(0, 0), gs));
        sidekick.AwarnessMap[ENEMY] = 1f;
        Assert.Equal(MovementBehaviours.AttackStance, Tick(sidekick, P(0, 0), gs));
        sidekick.AwarnessMap[ENEMY] = 0.5f;
        Assert.Equal(MovementBehaviours.KeepCover, Tick(sidekick, P(0, 0), gs));
    }

    [Fact]
    public void Boss02SidekickInCoverDropsAFirePatternButSurvivesOneCoolingDown()
    {
        MovementGameState gs = State(Grid(2, 2), P(5, 0));
        Boss02Brain sidekick = new Boss02Brain(1, 0, 1, P(0, 0), new[] { "sidekick", "ducking" });
        sidekick.MovementBehaviour = MovementBehaviours.KeepCover;
        sidekick.AwarnessMap[ENEMY] = 0.5f;

        // A one-action pattern with zero cooldown, set while the sidekick holds KeepCover at
        // awareness 0.5, is cleared by a single tick.
        sidekick.SetPattern(FirePattern(1, 0f), true);
        Tick(sidekick, P(0, 0), gs);
        Assert.Null(sidekick.GetCurrentPattern());

        // Finished and cooling down: stepIndex is past the last action.
        sidekick.SetPattern(FirePattern(1, 10f), true);
        // Running its only action leaves the pattern with cooldown 10 still cooling down when the
        // tick comes.
        sidekick.ExecutePattern(gs, new ActionParameters());
        Assert.Equal(MovementBehaviours.KeepCover, Tick(sidekick, P(0, 0), gs));
    }

    [Fact]
    public void CritterRoamsWithinItsWalkLimitWhateverItKnows()
    {
        MovementGameState gs = State(Grid(9, 9), P(6, -4));
        CritterBrain critter = new CritterBrain(3, 0, 1, P(4, -4));
        critter.AwarnessMap[ENEMY] = 1f;
        // Awareness 1 sent an EnemyBrain to DefendPosition, yet the critter's single evaluation
        // still yields Roam.
        critter.MovementBehaviour = critter.CalculateMovementBehaviourChange(4, -4, 0, 0, 0, gs);
        Assert.Equal(MovementBehaviours.Roam, critter.MovementBehaviour);

        Position next = P(4, -4);
        // Building the roaming path may take several calls; the loop stops at the first call that
        // leaves CurrentMovementPath set, or after 20.
        for (int i = 0; i < 20 && critter.CurrentMovementPath == null; i++)
            next = critter.CalculateMovement(4, -4, 0.1f, 0, 0, 0, gs);

        Assert.True(critter.CurrentMovementPath.Count > 1);
        // Even with a path in hand, the position returned by this call is still the start, (4,
        // -4).
        Assert.Equal(P(4, -4), next);
        // The start is cell [4, 4], the centre of the 9 by 9 grid, and every path vertex must lie
        // within 3.5 of it in straight-line distance.
        Assert.All(critter.CurrentMovementPath, v => Assert.True(PositionHelper.CalculateDistance(v.Position, P(4, -4)) <= 3.5f));
    }

    [Fact]
    public void IdleBrainWalksToAGotoPointAroundAWall()
    {
        // Cells [2, 0] and [2, 1] form a wall, so the only way to the right half passes cell [2,
        // 2] at (2, -2).
        MovementGameState gs = State(Grid(5, 3, (2, 0), (2, 1)), P(0, -2));
        IdleBrain brain = new IdleBrain(1, 0, 1, P(0, 0));
        brain.AwarnessMap[ENEMY] = 1f;

        brain.Goto(P(4.2f, 0.1f));
        // The two calls differ only in the seventh argument, 0 and then 99. Only the second
        // returns (4, 0), the grid vertex closest to the goto point (4.2, 0.1).
        Assert.Equal(P(0, 0), brain.CalculateMovement(0, 0, 0.3f, 0, 0, 0, gs));
        Assert.Equal(P(4, 0), brain.CalculateMovement(0, 0, 0.3f, 0, 0, 99, gs));
        Assert.Contains(brain.CurrentMovementPath, v => v.Position.Equals(P(2, -2)));
        Assert.Equal(MovementBehaviours.StandStill, Tick(brain, P(0, 0), gs));
    }

    [Fact]
    public void PathGoesAroundAWallToATargetWithinTheWalkLimit()
    {
        // In open, column 2 is blocked in rows 0 to 3 and the gap is at (2, -4); in walled, the
        // column is blocked in every row.
        MovementMatrix open = Grid(5, 5, (2, 0), (2, 1), (2, 2), (2, 3));
        MovementMatrix walled = Grid(5, 5, (2, 0), (2, 1), (2, 2), (2, 3), (2, 4));

        // The limit AIExecutor.FindPath passes: the straight distance, 4; the way round the wall walks farther.
        List<MovementVertex> path = open.ComputeAstarPath(open.Matrix[0, 0], open.Matrix[4, 0], 4f);

        Assert.Same(open.Matrix[0, 0], path.First());
        Assert.Same(open.Matrix[4, 0], path.Last());
        Assert.Contains(open.Matrix[2, 4], path);
        // Each consecutive pair must share an edge, found through the earlier vertex's
        // ConnectedEdges.
        for (int i = 1; i < path.Count; i++)
            Assert.Contains(path[i - 1].ConnectedEdges, e => e.Other(path[i - 1]) == path[i]);
        // The route through (2, -4) is about 9.66 long (two 3.41 legs plus two 1.41 diagonals),
        // yet it is found with limit 4. The limit thus bounds the straight distance of 4 rather
        // than the route, and 3.9 falls below that distance.
        Assert.Null(open.ComputeAstarPath(open.Matrix[0, 0], open.Matrix[4, 0], 3.9f));
        Assert.Null(walled.ComputeAstarPath(walled.Matrix[0, 0], walled.Matrix[4, 0], 100f));
        // No vertex is expected to be found for a point this far off the grid, whose vertices all
        // have y of 0 or below.
        Assert.Null(open.FindNearestVertexToPosition(P(20, 20)));
    }

    [Fact]
    public void GraphSurvivesTheLevelXmlRoundTrip()
    {
        MovementMatrix graph = Cover(Grid(5, 5, (2, 0), (2, 1), (2, 2), (2, 3)), (4, 0));
        XmlSerializer xml = new XmlSerializer(typeof(MovementMatrix));
        StringWriter text = new StringWriter();
        xml.Serialize(text, graph);

        MovementMatrix loaded = (MovementMatrix)xml.Deserialize(new StringReader(text.ToString()));
        // This call rebuilds the cover cache, just as after Cover, and the assert on
        // CoverPointsCache depends on it.
        loaded.DeserializationPostProcess();

        // Routes are compared by position because the two graphs hold different vertex objects.
        Func<MovementMatrix, IEnumerable<Position>> route = m => m.ComputeAstarPath(
            m.FindNearestVertexToPosition(P(0, 0)), m.FindNearestVertexToPosition(P(4, 0)), 10f).Select(v => v.Position);
        Assert.Equal(route(graph), route(loaded));
        Assert.Equal(loaded.Matrix[4, 0], loaded.CoverPointsCache.Single());
    }

    [Fact]
    public void CoverIsFoundAgainstTheHazardAndReservedForOneBrain()
    {
        // Both brains stand at (0, -1), listed as allies 1 and 2, with the enemy at (10, -1);
        // cover cells [2, 0] and [2, 1] both shield toward +x.
        MovementGameState gs = State(Cover(Grid(12, 3), (2, 0), (2, 1)), P(10, -1), (1, P(0, -1)), (2, P(0, -1)));
        EnemyBrain first = new EnemyBrain(1, 0, 1, P(0, -1)), second = new EnemyBrain(2, 0, 2, P(0, -1));
        first.MovementBehaviour = second.MovementBehaviour = MovementBehaviours.LookForCover;

        // The call that starts the trip to cover still returns the current position.
        Assert.Equal(P(0, -1), first.CalculateMovement(0, -1, 0.3f, 10, 0, 0, gs));
        // Running after first, the second brain finds [2, 1] reserved and is expected to take [2,
        // 0].
        second.CalculateMovement(0, -1, 0.3f, 10, 0, 0, gs);

        MovementVertex cover = gs.movementMatrix.Matrix[2, 1];
        Assert.Same(cover, first.CurrentMovementPath.Last());
        Assert.Same(first, cover.ReservedFor);
        Assert.Same(gs.movementMatrix.Matrix[2, 0], second.CurrentMovementPath.Last());
        // The reservation is released by setting Alive alone, with no further movement call.
        first.Alive = false;
        Assert.Null(cover.ReservedFor);
    }

    [Fact]
    public void CoverSearchSkipsACoverItCouldNotReachBefore()
    {
        MovementMatrix m = Grid(12, 3);
        // The new vertex at [2, 1] gets no edges here, so no path can reach it, although it lies
        // on the enemy's row.
        m.AddVertex(new MovementVertex(2, -1), 2, 1);   // the best cover, but cut off
        MovementGameState gs = State(Cover(m, (2, 0), (2, 1)), P(10, -1));
        EnemyBrain brain = new EnemyBrain(1, 0, 1, P(0, -1)) { MovementBehaviour = MovementBehaviours.LookForCover };

        brain.CalculateMovement(0, -1, 0.3f, 10, 0, 0, gs);
        Assert.Null(brain.CurrentMovementPath);
        // The first search fails on the unreachable vertex and leaves no path; the second is
        // expected to pass over it and settle on [2, 0].
        brain.CalculateMovement(0, -1, 0.3f, 10, 0, 0, gs);

        Assert.Same(m.Matrix[2, 0], brain.CurrentMovementPath.Last());
    }

    [Fact]
    public void PatternStepsItsActionsThenCoolsDownBeforeItCanRunAgain()
    {
        EnemyBrain brain = new EnemyBrain(1, 0, 1, P(0, 0));
        MovementGameState gs = State(Grid(2, 2), P(5, 0));
        ActionPattern pattern = FirePattern(2, 0.5f, allowChange: false);
        // The pattern is registered for StandStill only, the behaviour this brain is expected to
        // keep throughout.
        brain.Psicology.AddAllowedPattern(MovementBehaviours.StandStill, pattern);
        brain.AwarnessMap[ENEMY] = 1f;

        brain.CalculateNextPattern();
        Assert.True(brain.ExecutePattern(gs, new ActionParameters()).shoot);
        Assert.Equal(1, pattern.stepIndex);
        // Awareness 1 made an EnemyBrain choose DefendPosition in the first test; here it stays
        // StandStill while the running pattern has allowMovementBehaviourChange false.
        Assert.Equal(MovementBehaviours.StandStill, Tick(brain, P(0, 0), gs));
        Assert.True(brain.ExecutePattern(gs, new ActionParameters()).shoot);

        // Both actions are spent, so the third call returns without shooting.
        Assert.False(brain.ExecutePattern(gs, new ActionParameters()).shoot);
        // Still cooling down, the spent pattern remains current.
        brain.CalculateNextPattern();
        Assert.Same(pattern, brain.GetCurrentPattern());
        // 600 ms outlasts a patternCooldown of 0.5 counted in seconds, and the next ExecutePattern
        // then clears the pattern.
        Thread.Sleep(600);
        brain.ExecutePattern(gs, new ActionParameters());
        Assert.Null(brain.GetCurrentPattern());

        brain.CalculateNextPattern();
        // Picking the pattern again restarts it at step 0.
        Assert.Equal(0, pattern.stepIndex);
        Assert.True(brain.ExecutePattern(gs, new ActionParameters()).shoot);
    }

    /// <summary>
    /// The order of the bounds does not matter. 6.1 - 2π ≈ -0.18 lies inside [-0.5, 0.5]. For (-3,
    /// 3) the convex side is the short arc through π, so 3.1 is inside and 0 is not. -3.1 + 2π ≈
    /// 3.18 lies in [3.0, 3.3].
    /// </summary>
    [Theory]
    [InlineData(-0.5f, 0.5f, 0.2f, true)]
    [InlineData(0.5f, -0.5f, 0.2f, true)]
    [InlineData(-0.5f, 0.5f, 6.1f, true)]
    [InlineData(-0.5f, 0.5f, 3.0f, false)]
    [InlineData(-3.0f, 3.0f, 3.1f, true)]
    [InlineData(-3.0f, 3.0f, 0.0f, false)]
    [InlineData(3.0f, 3.3f, -3.1f, true)]
    public void ConvexAngleHoldsWhateverRangeTheAnglesComeIn(float a, float b, float angle, bool inside)
    {
        Assert.Equal(inside, AIHelper.InsideConvexAngle(a, b, angle));
        // Adding 2π to one bound and subtracting it from the angle names the same directions, so
        // the result must not change.
        Assert.Equal(inside, AIHelper.InsideConvexAngle(a + 2 * MathF.PI, b, angle - 2 * MathF.PI));
    }
}
