/*
 * Runs registered AI brains either on a background thread or in a Unity coroutine, and builds and
 * holds the grid-shaped movement graph they path over. Start fills the shared MovementGameState
 * with faction relation tables and per-faction position maps, launches the chosen loop and hooks
 * the map engine's load events; OnDestroy clears continueThread and unhooks them. Each sweep walks
 * registeredBrains from the last index down, and the first brain visited first refreshes every
 * character's position and awareness in the game state. Level-load start pauses reasoning and
 * marks brains dead; a successful load end removes dead brains, installs the level's graph and
 * resumes. CreateMovementGraph, FindPath and FindNextSmoothPathPoint build and query paths, moving
 * colliders to other layers while they linecast.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ArtificialIntelligence.Core;
using System;
using System.Threading;
using System.Linq;
using Object = System.Object;
using ArtificialIntelligence.DataStructures;
using MapEngine.Serialization;

namespace ArtificialIntelligence.Runtime
{
    /// <summary>
    /// The AIExecutor class provides runtime and centralized execution of registered brains.
    /// Registered instances will then be periodically computed.
    /// </summary>
    public class AIExecutor : SingletonMonoBehaviour<AIExecutor>
    {
        #region Nested Types

        /// <summary>
        /// Execution mode. Either a separate thread, or coroutine.
        /// </summary>
        public enum ExecMode
        {
            SeparateThread,
            Coroutine
        }

        /// <summary>
        /// One entry of registeredBrains. instanceID keys the per-faction position dictionaries and
        /// the awareness map in the game state. brain may be null: such an entry only contributes
        /// its character's position while the character has hit points above zero. ReasoningRoutine
        /// uses the character branch when character is set, otherwise the critter branch.
        /// </summary>
        public struct RegisteredBrain
        {
            /// <summary>
            /// Holds to what instance the brain belongs to (ID).
            /// </summary>
            public int instanceID;

            /// <summary>
            /// Holds the brain.
            /// </summary>
            public AIBrain brain;

            /// <summary>
            /// Holds the game character.
            /// </summary>
            public GameCharacter character;

            /// <summary>
            /// Holds the critter
            /// </summary>
            public CritterInput critter;
        }
        #endregion

        #region Fields

        /// <summary>
        /// Unity's built-in "Ignore Raycast" layer.
        /// </summary>
        const int IGNORE_RAYCAST_LAYER = 2;

        /// <summary>
        /// Source of the load events hooked in Start; when it is null, no level-load pausing, brain
        /// removal or graph installation happens. CreateMovementGraph takes its map engine as a
        /// parameter instead of reading this field.
        /// </summary>
        public MapRenderer mapEngine;

        /// <summary>
        /// Default character that will represent AI characters that do not create a character on their own.
        /// </summary>
        public GameCharacter defaultcharacterPrefab;

        /// <summary>
        /// Execution mode. Either a separate thread, or coroutine.
        /// </summary>
        public ExecMode executionMode = ExecMode.SeparateThread;

        /// <summary>
        /// Holds the thread that we create and use to perform AI calculations.
        /// </summary>
        Thread execThread;

        /// <summary>
        /// Indicates whether the thread should continue running.
        /// </summary>
        volatile bool continueThread;

        /// <summary>
        /// Set by Pause and by the load-begin handler, cleared by Unpause and by a successful load
        /// end. While set, both loops skip brain reasoning, but the thread loop can still run a
        /// clean cycle.
        /// </summary>
        volatile bool pauseThread;

        /// <summary>
        /// Indicates the time to clean up the registered brains.
        /// </summary>
        volatile bool cleanCycle;

        
        /// <summary>
        /// A list that holds registered brains.
        /// </summary>
        List<RegisteredBrain> registeredBrains = new List<RegisteredBrain>();

        /// <summary>
        /// Shared by every brain: holds the movement graph, the faction tables, the per-faction
        /// positions and the awareness maps. The thread loop writes positions into it from the
        /// worker thread, while the main thread replaces its graph.
        /// </summary>
        readonly MovementGameState movementGamestate = new MovementGameState();

        /// <summary>
        /// Colour of ordinary vertices and of edges in OnDrawGizmos; Start resets it to gray.
        /// </summary>
        [HideInInspector]
        public Color graphColor = Color.gray;
        /// <summary>
        /// Turns gizmo drawing of the movement graph on or off.
        /// </summary>
        [HideInInspector]
        public bool graphDraw = true;

        #endregion

        #region Properties

        /// <summary>
        /// Always the same instance, because the field is readonly; callers change its contents
        /// rather than replacing it.
        /// </summary>
        public MovementGameState MovementGameState { get { return movementGamestate; } }

        #endregion

        #region Base Overrides
   
        /// <summary>
        /// Sets up the game state before any loop starts, because ReasoningRoutine looks up
        /// factionPositions by each character's faction.
        /// </summary>
        void Start()
        {
            graphColor = Color.gray;

            // Creating the matrix describing enemy <-> enemy and friend <-> friend relations.
            movementGamestate.factionMatrix_Enemies =
            new[,]
            {
                {false, true, true, true, true, false},
                {true, false, false, false, true, false},
                {true, false, false, false, true, false},
                {true, false, false, false, true, false},
                {true, true, true, true, false, false},
                {false, false, false, false, false, false}
            };

            // Like the enemy table this one is symmetric, but here only the diagonal is true, so
            // each faction counts as allied with itself alone.
            movementGamestate.factionMatrix_Allies =
            new[,]
            {
                {true, false, false, false, false, false},
                {false, true, false, false, false, false},
                {false, false, true, false, false, false},
                {false, false, false, true, false, false},
                {false, false, false, false, true, false},
                {false, false, false, false, false, true}
            };

            // One position dictionary per table row, keyed 0 to 5; a character's Faction must fall
            // in that range for ReasoningRoutine to find its dictionary.
            for (int i = 0; i < movementGamestate.factionMatrix_Enemies.GetLength(0); i++)
                movementGamestate.factionPositions.Add(i, new Dictionary<int, DataStructures.Position>());

            // The mode is read only here, so changing executionMode later has no effect. Coroutine
            // mode sets continueThread itself, because otherwise only StartThread sets it.
            switch (executionMode)
            {
                case ExecMode.Coroutine:
                    continueThread = true;
                    StartCoroutine(ReasoningRoutine_());
                    break;
                case ExecMode.SeparateThread:
                    StartThread();
                    break;
            }

            // Without a map engine, SetMovementMatrix is the way to supply a graph.
            if(mapEngine != null)
            {
                mapEngine.OnMapLoadBegin += SyncWithLevelLoad_Start;
                mapEngine.OnMapLoadFinish += SyncWithLevelLoad_End;
            }
        }

        /// <summary>
        /// Clearing continueThread ends the worker's while loop after its current pass and sleep,
        /// and stops the coroutine from reasoning over brains. Unhooking the handlers keeps the map
        /// engine from calling into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            continueThread = false;

            if (mapEngine != null)
            {
                mapEngine.OnMapLoadBegin -= SyncWithLevelLoad_Start;
                mapEngine.OnMapLoadFinish -= SyncWithLevelLoad_End;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Lays out x_width by y_width candidate nodes, resolution apart, over the background
        /// bounds. It nudges each node away from covers, collider boxes and edge colliders, rejects
        /// nodes that still clash or lie in NoWalk areas, and links survivors to neighbours already
        /// built. It then strips nodes too near the named bound objects and nodes with no edges.
        /// Cells are visited row by row from the top, so when a node is placed only its left, up,
        /// up-left and up-right neighbours exist. Returns null when mapEngine is null.
        /// </summary>
        public static MovementMatrix CreateMovementGraph(MapRenderer mapEngine, float resolution, float characterFootRadius = 0.3f)
        {
            MovementMatrix result = null;

            if (mapEngine != null)
            {
                // Changing the layer of the Foot colliders to avoid collision with them when calculating points that are
                // inside colliders.
                foreach (Collider2D col in mapEngine.objectsRoot.GetComponentsInChildren<Collider2D>())
                {
                    // Only static, non-trigger foot colliders under objectsRoot move to the
                    // temporary layer. Later steps treat everything on TEMP_CALCULATION as an
                    // obstacle, and RestoreLayers at the end puts these objects back.
                    if (col.gameObject.isStatic && col.gameObject.layer == LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS) && !col.isTrigger)
                    {
                        PhysicsHelper.GoToTempLayer(col.gameObject);
                    }
                }

                // Foot colliders static
                foreach (Collider2D col in mapEngine.staticCollidersRoot.GetComponentsInChildren<Collider2D>())
                {
                    // Unlike the objectsRoot pass, triggers are included here. The node-collision
                    // loop below reads only objectsRoot, so these colliders shape the graph
                    // through the temp-layer linecasts in AddMovementGraphEdge.
                    if (col.gameObject.isStatic && col.gameObject.layer == LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS))
                    {
                        PhysicsHelper.GoToTempLayer(col.gameObject);
                    }
                }

                // Foot colliders bounds
                foreach (Collider2D col in mapEngine.backgroundBounds.GetComponentsInChildren<Collider2D>())
                {
                    // Foot colliders on the map's outer bounds also block edge linecasts.
                    if (col.gameObject.isStatic && col.gameObject.layer == LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS))
                    {
                        PhysicsHelper.GoToTempLayer(col.gameObject);
                    }
                }

                // Primitive bounds:
                var mapRoot = mapEngine.backgroundBounds;
                // Node positions below come from extents alone, with no use of bounds.center, so
                // the grid lines up with the map only when the bounds are centred on the world
                // origin.
                var bounds = mapRoot.bounds;

                // Truncating division gives the cell counts; a width of 10 with resolution 0.75
                // gives x_width 13.
                int x_width = (int)(bounds.size.x / resolution),
                    y_width = (int)(bounds.size.y / resolution);

                // The leftover width after placing x_width nodes resolution apart, never less than
                // 1.5 foot diameters; half of it becomes the left margin. With width 10 and
                // resolution 0.75, 13 nodes span 12 × 0.75 = 9, leaving 1. Radius 0.3 gives a
                // floor of 0.9, so the spacing is 1 and the first column sits at -5 + 0.5 = -4.5.
                float _spacing_H = Mathf.Max(bounds.size.x - (((int)x_width - 1) * resolution), characterFootRadius*2*1.5f);
                // The vertical floor is one foot diameter, and half the spacing becomes the top
                // margin, because rows are placed downward from pivot_y.
                float _spacing_V = Mathf.Max(bounds.size.y - (((int)y_width - 1) * resolution), characterFootRadius * 2);

                float pivot_x = -bounds.extents.x + _spacing_H / 2;
                float pivot_y = bounds.extents.y - _spacing_V / 2;

                // Built with the same pivot and step that place the nodes below.
                result = new MovementMatrix((int)x_width, (int)y_width, false, pivot_x, pivot_y, resolution, resolution);

                for (int h = 0; h < y_width; h++)
                {
                    for (int w = 0; w < x_width; w++)
                    {
                        // Column w steps right from the left pivot and row h steps down from the
                        // top pivot.
                        Vector2 nodePosition = new Vector2(pivot_x + resolution * w, pivot_y - h * resolution);

                        // Each cover's activation area is re-centred on the cover's transform. A
                        // node outside that box but within half a foot radius of it moves by the
                        // shortfall, on each axis, toward the box centre. A node inside the box
                        // has distance 0 and is left alone. With radius 0.3 the threshold is 0.15,
                        // so a node 0.1 away moves 0.05 on both axes.
                        foreach (GameObject cover in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.COVER))
                        {
                            CoverObject cObj = cover.GetComponent<CoverObject>();
                            if (cObj != null)
                            {
                                Bounds coverArea = new Bounds(cObj.activationArea.center, cObj.activationArea.size);
                                coverArea.center = new Vector3(cover.transform.position.x, cover.transform.position.y, 0);

                                // Distance from the node to the nearest point of an axis-aligned
                                // box: on each axis, how far the node lies beyond the half-size,
                                // clamped at zero.
                                float xDiff = Mathf.Max(Mathf.Abs(nodePosition.x - coverArea.center.x) - coverArea.extents.x, 0);
                                float yDiff = Mathf.Max(Mathf.Abs(nodePosition.y - coverArea.center.y) - coverArea.extents.y, 0);
                                float distance = Mathf.Sqrt(xDiff * xDiff + yDiff * yDiff);

                                if (distance < characterFootRadius * 0.5f && distance > 0.0f)
                                {
                                    float overlap = characterFootRadius * 0.5f - distance;

                                    Vector2 direction = (nodePosition - (Vector2)coverArea.center).normalized;

                                    nodePosition -= new Vector2(overlap * Mathf.Sign(direction.x), overlap * Mathf.Sign(direction.y));
                                }
                            }
                        }

                        // A node in a NoWalk area is marked here so the collider and edge passes
                        // skip it. The same test runs again after those passes, because their
                        // pushes can move a node into such an area.
                        bool isColliding = false;

                        // Avoid unwalkables
                        foreach (MapArea nodes in mapEngine.areasRoot.GetComponentsInChildren<MapArea>())
                        {
                            if (nodes.areaType == MapArea.AreaType.NoWalk && nodes.bounds.Contains(nodePosition))
                            {
                                isColliding = true;
                            }
                        }

                        // Evaluate collision
                        if (!isColliding)
                        {
                            Collider2D[] colliders = mapEngine.objectsRoot.GetComponentsInChildren<Collider2D>();

                            for (int c = 0; c < colliders.Length; c++)
                            {
                                Collider2D col = colliders[c];

                                // Only the colliders moved to TEMP_CALCULATION at the start count
                                // as obstacles here.
                                if (col.gameObject.layer == LayerMask.NameToLayer(Globals.LayerDictionary.TEMP_CALCULATION))
                                {
                                    // Check the circle collider to the inner square for collision. 
                                    //Avoid the nodes to be placed in other collider objectr or outer walls
                                    var xDiff = Mathf.Max(Mathf.Abs(nodePosition.x - col.bounds.center.x) - col.bounds.extents.x, 0);
                                    var yDiff = Mathf.Max(Mathf.Abs(nodePosition.y - col.bounds.center.y) - col.bounds.extents.y, 0);
                                    var distance = Mathf.Sqrt(xDiff * xDiff + yDiff * yDiff);

                                    // The clearance works out to r + r × 0.5 × 2 = 2r, which is
                                    // 0.6 for a foot radius of 0.3.
                                    float minDistance = characterFootRadius;
                                    minDistance += characterFootRadius * 0.5f * 2f; //added for antigrouping

                                    if (distance < minDistance)
                                    {
                                        float overlap = minDistance - distance;

                                        Vector2 direction = (nodePosition - (Vector2)col.bounds.center).normalized;

                                        // The node is pushed away from the collider's bounds
                                        // centre by the shortfall on both axes, using only the
                                        // sign of each direction component. Clearance 0.6 and
                                        // distance 0.2 give a 0.4 shift on x and on y. Mathf.Sign
                                        // returns 1 for zero, so a node exactly in line with the
                                        // centre on one axis still shifts positively on that axis.
                                        nodePosition += new Vector2(overlap * Mathf.Sign(direction.x), overlap * Mathf.Sign(direction.y));

                                        // Verify that the nodes found are not too close forming a cluster

                                        if (w - 1 >= 0 && (w % (int)x_width) != 0 && result.Matrix[w - 1, h] != null &&
                                            PositionHelper.CalculateDistance(result.Matrix[w - 1, h].Position, nodePosition.ToPositionClass()) < resolution * 0.5f)
                                        {
                                            isColliding = true;
                                        }
                                        // Together with the left-neighbour test just above, these
                                        // compare the moved node with the three touching cells of
                                        // the previous row. Any neighbour closer than half a
                                        // resolution marks the node colliding, which keeps pushed
                                        // nodes from bunching up with nodes already placed.
                                        if (!isColliding && (h - 1 >= 0))
                                        {
                                            if (result.Matrix[w, h - 1] != null && result.Matrix[w, h - 1] != null &&
                                            PositionHelper.CalculateDistance(result.Matrix[w, h - 1].Position, nodePosition.ToPositionClass()) < resolution * 0.5f)
                                            {
                                                isColliding = true;
                                            }
                                            if (w + 1 < (int)x_width && result.Matrix[w + 1, h - 1] != null && result.Matrix[w + 1, h - 1] != null &&
                                            PositionHelper.CalculateDistance(result.Matrix[w + 1, h - 1].Position, nodePosition.ToPositionClass()) < resolution * 0.5f)
                                            {
                                                isColliding = true;
                                            }
                                            if (w - 1 >= 0 && result.Matrix[w - 1, h - 1] != null && result.Matrix[w - 1, h - 1] != null &&
                                            PositionHelper.CalculateDistance(result.Matrix[w - 1, h - 1].Position, nodePosition.ToPositionClass()) < resolution * 0.5f)
                                            {
                                                isColliding = true;
                                            }
                                        }
                                        // Check the moved node against this and the previous colliders.
                                        if (!isColliding)
                                        {

                                            // Walks back from the current collider to the first,
                                            // so a push away from this collider cannot leave the
                                            // node inside the clearance of one already handled.
                                            // Colliders after c are still checked on later
                                            // iterations and may push the node again. A rejection
                                            // ends the collider scan through the break below.
                                            for (int i = c; i >= 0 && !isColliding; i--)
                                            {
                                                if (colliders[i].gameObject.layer == LayerMask.NameToLayer(Globals.LayerDictionary.TEMP_CALCULATION))
                                                {
                                                    xDiff = Mathf.Max(Mathf.Abs(nodePosition.x - colliders[i].bounds.center.x) - colliders[i].bounds.extents.x, 0);
                                                    yDiff = Mathf.Max(Mathf.Abs(nodePosition.y - colliders[i].bounds.center.y) - colliders[i].bounds.extents.y, 0);
                                                    distance = Mathf.Sqrt(xDiff * xDiff + yDiff * yDiff);
                                                    if (distance < minDistance)
                                                    {
                                                        isColliding = true;
                                                    }
                                                }
                                            }
                                        }
                                        if (isColliding)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Evaluate collision
                        if (!isColliding)
                        {
                            // Edge-collider points are used as stored, in the collider's local
                            // space, with no transform applied. Each segment is tested against the
                            // same two-radius clearance.
                            foreach (EdgeCollider2D col in mapEngine.staticCollidersRoot.GetComponentsInChildren<EdgeCollider2D>())
                            {
                                for (int i = 0; i < col.pointCount - 1; i++)
                                {
                                    Vector2 a = col.points[i];
                                    Vector2 b = col.points[i + 1];
                                    // Signed perpendicular distance from the node to the infinite
                                    // line through a and b: the cross product of (b − a) and (a −
                                    // node) divided by the segment length. The sign shows which
                                    // side of the line the node is on.
                                    float distance = ((b.x - a.x) * (a.y - nodePosition.y) - (a.x - nodePosition.x) * (b.y - a.y)) / Mathf.Sqrt(Mathf.Pow(b.x - a.x, 2) + Mathf.Pow(b.y - a.y, 2));

                                    // The node counts as alongside the segment when it lies within
                                    // the segment's x span or its y span; it does not need to be
                                    // within both.
                                    bool intersectsEdgeCollider = (nodePosition.x >= Mathf.Min(a.x, b.x) && nodePosition.x <= Mathf.Max(a.x, b.x)) ||
                                        (nodePosition.y >= Mathf.Min(a.y, b.y) && nodePosition.y <= Mathf.Max(a.y, b.y));

                                    
                                    float minDistance = characterFootRadius;
                                    minDistance += characterFootRadius * 0.5f * 2f; //added for antigrouping

                                    if (intersectsEdgeCollider && Mathf.Abs(distance) < minDistance)
                                    {
                                        float overlap = minDistance - Mathf.Abs(distance);

                                        // The push follows the line normal (b.y − a.y, −(b.x −
                                        // a.x)), scaled by the shortfall and the distance's sign.
                                        // For a = (0,0), b = (2,0) and a node at (1, 0.3), the
                                        // distance is (2 × −0.3 − (−1) × 0) / 2 = −0.3. The normal
                                        // is (0, −1), so the node moves by (0, 0.3) to (1, 0.6),
                                        // exactly the 0.6 clearance away.
                                        Vector2 perpendicular = new Vector2(b.y - a.y, -(b.x - a.x)).normalized;

                                        nodePosition += new Vector2(perpendicular.x * overlap * Mathf.Sign(distance), perpendicular.y * overlap * Mathf.Sign(distance));

                                        if (w - 1 >= 0 && (w % (int)x_width) != 0 && result.Matrix[w - 1, h] != null &&
                                            PositionHelper.CalculateDistance(result.Matrix[w - 1, h].Position, nodePosition.ToPositionClass()) < resolution * 0.5f)
                                        {
                                            isColliding = true;
                                        }
                                        if (h - 1 >= 0)
                                        {
                                            if (result.Matrix[w, h - 1] != null && result.Matrix[w, h - 1] != null &&
                                            PositionHelper.CalculateDistance(result.Matrix[w, h - 1].Position, nodePosition.ToPositionClass()) < resolution * 0.5f)
                                            {

                                                isColliding = true;
                                            }
                                            if (w + 1 < (int)x_width && result.Matrix[w + 1, h - 1] != null && result.Matrix[w + 1, h - 1] != null &&
                                            PositionHelper.CalculateDistance(result.Matrix[w + 1, h - 1].Position, nodePosition.ToPositionClass()) < resolution * 0.5f)
                                            {

                                                isColliding = true;
                                            }
                                            if (w - 1 >= 0 && result.Matrix[w - 1, h - 1] != null && result.Matrix[w - 1, h - 1] != null &&
                                            PositionHelper.CalculateDistance(result.Matrix[w - 1, h - 1].Position, nodePosition.ToPositionClass()) < resolution * 0.5f)
                                            {

                                                isColliding = true;
                                            }
                                        }

                                        // Re-tests the moved node against segments 0 to i of this
                                        // collider. The threshold here is r × 0.5 × 2, one foot
                                        // radius, which is smaller than the push clearance, and
                                        // the span test is not applied.
                                        for (int j = 0; j <= i; j++)
                                        {

                                            a = col.points[j];
                                            b = col.points[j + 1];
                                            distance = ((b.x - a.x) * (a.y - nodePosition.y) - (a.x - nodePosition.x) * (b.y - a.y)) / Mathf.Sqrt(Mathf.Pow(b.x - a.x, 2) + Mathf.Pow(b.y - a.y, 2));
                                            if (Mathf.Abs(distance) < characterFootRadius * 0.5f * 2)
                                            {
                                                isColliding = true;
                                            }
                                        }
                                    }
                                }

                                // A rejection ends the scan over edge colliders, but only after
                                // every segment of the current collider has been tried.
                                if (isColliding)
                                {
                                    break;
                                }
                            }
                        }

                        // Do not place nodes within the unwalkables
                        foreach (MapArea nodes in mapEngine.areasRoot.GetComponentsInChildren<MapArea>())
                        {
                            // Repeated because the pushes above can move a node that started
                            // outside a NoWalk area into one.
                            if (nodes.areaType == MapArea.AreaType.NoWalk && nodes.bounds.Contains(nodePosition))
                            {
                                isColliding = true;
                            }
                        }

                        if (!isColliding)
                        {
                            // Create the vertex
                            MovementVertex v = new MovementVertex();
                            v.SetPosition(nodePosition.x, nodePosition.y);
                            result.AddVertex(v, w, h);

                            // For a kept node inside a cover's re-centred activation area,
                            // SetCoverAngle receives the protection angle and rotation the cover
                            // computes, the distance to the area centre and the cover id. Where
                            // areas overlap, each matching cover calls SetCoverAngle in turn.
                            foreach (GameObject cover in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.COVER))
                            {
                                CoverObject cObj = cover.GetComponent<CoverObject>();
                                if (cObj != null)
                                {
                                    Bounds coverArea = new Bounds(cObj.activationArea.center, cObj.activationArea.size);
                                    coverArea.center = new Vector3(cover.transform.position.x, cover.transform.position.y, 0);
                                    
                                    if (coverArea.Contains(new Vector3(nodePosition.x, nodePosition.y, 0)))
                                    {
                                        float protectedAngle = 0.0f;
                                        float rotation = 0.0f;

                                        cObj.CalculateProtectionAngle(nodePosition, out protectedAngle, out rotation);

                                        v.SetCoverAngle(protectedAngle, rotation, PositionHelper.CalculateDistance(v.Position, new DataStructures.Position() { x = coverArea.center.x, y = coverArea.center.y }), cObj.id);
                                    }
                                } 
                            }

                            // Create edges to existing nodes
                            // left
                            if (w - 1 >= 0 && (w % (int)x_width) != 0 && result.Matrix[w - 1, h] != null)
                            {
                                // Edges go only to neighbours already built (left, up, up-right
                                // and up-left), so each adjacent pair is considered once, from the
                                // later node. AddMovementGraphEdge can still refuse a pair that a
                                // temp-layer collider blocks.
                                AddMovementGraphEdge(result, result.Matrix[w - 1, h], v, characterFootRadius);
                            }
                            // Get the surrounding only if those nodes exist
                            if (h - 1 >= 0)
                            {
                                if (result.Matrix[w, h - 1] != null)
                                {
                                    AddMovementGraphEdge(result, result.Matrix[w, h - 1], v, characterFootRadius);
                                }

                                if (w + 1 < (int)x_width && result.Matrix[w + 1, h - 1] != null)
                                {
                                    AddMovementGraphEdge(result, result.Matrix[w + 1, h - 1], v, characterFootRadius);
                                }
                                if (w - 1 >= 0 && result.Matrix[w - 1, h - 1] != null)
                                {
                                    AddMovementGraphEdge(result, result.Matrix[w - 1, h - 1], v, characterFootRadius);
                                }
                            }
                        } 
                        else // Colliding, so we add a null node
                        {
                            // A null entry marks the cell empty; the neighbour checks above test
                            // for it.
                            result.AddVertex(null, w, h);
                        }
                    }
                }
                
                // Cleaner for bounds
                for (int h = 0; h < y_width; h++)
                {
                    for (int w = 0; w < x_width; w++)
                    {
                        // Children of backgroundBounds named Bound_T, Bound_B, Bound_L and Bound_R
                        // act as walls. A node past one, or within one foot radius on the inner
                        // side, is nulled, and continue moves on to the next child, which then
                        // finds the cell null.
                        foreach (Transform bound in mapRoot.transform)
                        {
                            if (result.Matrix[w, h] != null)
                            {
                                // With Bound_T at y 5 and a radius of 0.3, a node at y 4.8 is
                                // removed because 5 − 4.8 < 0.3, while a node at 4.6 stays.
                                if (bound.name == "Bound_T" && (result.Matrix[w, h].Position.y > bound.transform.position.y ||
                                    (bound.transform.position.y - result.Matrix[w, h].Position.y < characterFootRadius)))
                                {
                                    result.AddVertex(null, w, h);
                                    continue;
                                }
                                if (bound.name == "Bound_B" && (result.Matrix[w, h].Position.y < bound.transform.position.y ||
                                    (result.Matrix[w, h].Position.y - bound.transform.position.y < characterFootRadius)))
                                {
                                    result.AddVertex(null, w, h);
                                    continue;
                                }
                                if (bound.name == "Bound_L" && (result.Matrix[w, h].Position.x < bound.transform.position.x ||
                                    (result.Matrix[w, h].Position.x - bound.transform.position.x < characterFootRadius)))
                                {
                                    result.AddVertex(null, w, h);
                                    continue;
                                }
                                if (bound.name == "Bound_R" && (result.Matrix[w, h].Position.x > bound.transform.position.x ||
                                     (bound.transform.position.x - result.Matrix[w, h].Position.x < characterFootRadius)))
                                {
                                    result.AddVertex(null, w, h);
                                    continue;
                                }
                                
                            }
                        }
                        //Clears ORPHAN nodes
                        if (result.Matrix[w, h] != null && result.Matrix[w, h].ConnectedEdges == null)
                        {
                            // Nodes whose ConnectedEdges is null got no edge during placement and
                            // are removed as unreachable.
                            result.AddVertex(null, w, h);
                        }
                    }
                }

                // Runs after every linecast that relies on the temp layer, and only when mapEngine
                // is not null.
                PhysicsHelper.RestoreLayers();

            }

            return result;
        }

        /// <summary>
        /// Replaces the graph that brains and path queries read. Unlike the level-load path, it
        /// does not call DeserializationPostProcess.
        /// </summary>
        public void SetMovementMatrix(MovementMatrix graph)
        {
            movementGamestate.movementMatrix = graph;
        } 

        /// <summary>
        /// Afterwards FindNearestMovementMatrixNode returns null, and FindPath returns only the
        /// start point whenever it needs the graph.
        /// </summary>
        public void ClearMovementGraph()
        {
            movementGamestate.movementMatrix = null;
        }

        /// <summary>
        /// Adds an edge weighted by the straight distance between the two vertices when a linecast
        /// footRadius thick between them hits nothing on the temp layer; a true result from
        /// BoldLinecast means the line is blocked. Vertices at (0,0) and (0.75,0.75) get a weight
        /// of about 1.06.
        /// </summary>
        static void AddMovementGraphEdge(MovementMatrix matrix, MovementVertex source, MovementVertex target, float footRadius)
        {
            bool connect = PhysicsHelper.BoldLinecast(source.Position.ToVector2(), target.Position.ToVector2(), footRadius, new string[] { Globals.LayerDictionary.TEMP_CALCULATION });

            if (!connect)
            {
                matrix.AddEdge(source, target, (source.Position.ToVector2() - target.Position.ToVector2()).magnitude);
            }
        }

        /// <summary>
        /// Returns Vector2.zero when no vertex is found, the same value a vertex at the origin
        /// would give.
        /// </summary>
        public Vector2 FindNearestMovementMatrixPosition(Vector2 inputPosition)
        {
            Vector2 p = Vector2.zero;

            MovementVertex item = FindNearestMovementMatrixNode(inputPosition);

            if (item != null)
            {
                p = item.Position.ToVector2();
            };

            return p;
        }

        /// <summary>
        /// Delegates to the matrix; returns null while no graph is set.
        /// </summary>
        public MovementVertex FindNearestMovementMatrixNode(Vector2 inputPosition)
        {
            var matrix = movementGamestate.movementMatrix;
            return matrix != null ? matrix.FindNearestVertexToPosition(inputPosition.ToPositionClass()) : null;
        }

        /// <summary>
        /// The returned list always begins with startPosition. Unless pureAstar is set, a linecast
        /// on the foot-collider layer, as thick as the caller's radius, checks the straight line
        /// first; if it is clear, the result is just start and end. Otherwise an A* search runs
        /// between the graph nodes nearest each point. pureAstar appends every path node after the
        /// first. The other mode appends nodes until one has a clear line to the end, then appends
        /// the end. endPosition is missing from the result in pureAstar mode, when no node sees the
        /// end, and when the lookup or the search fails.
        /// </summary>
        public List<Vector2> FindPath(Vector2 startPosition, Vector2 endPosition, CircleCollider2D callingCollider, bool pureAstar)
        {
            List<Vector2> resList = new List<Vector2>();

            resList.Add(startPosition);

            bool useMatrix = false;

            if (!pureAstar)
            {
                // The caller's own collider goes to Ignore Raycast during the linecast so it
                // cannot block its own path, and its layer is restored afterwards; lay stays -1
                // when there is no collider.
                int lay = -1;
                if(callingCollider != null)
                {
                    lay = callingCollider.gameObject.layer;
                    callingCollider.gameObject.layer = IGNORE_RAYCAST_LAYER;
                }
           
                if (PhysicsHelper.BoldLinecast(startPosition, endPosition, callingCollider != null ? callingCollider.radius : 0, new string[] { Globals.LayerDictionary.FOOT_COLLIDERS }))
                {
                    useMatrix = true;
                }
                else
                {
                    resList.Add(endPosition);
                }

                if(lay != -1)
                    callingCollider.gameObject.layer = lay;
            }
            else
            {
                useMatrix = true;
            }                    

            if(useMatrix == true)
            { 
                MovementVertex fromNode = FindNearestMovementMatrixNode(startPosition);
                MovementVertex toNode = FindNearestMovementMatrixNode(endPosition);

                if (fromNode == null || toNode == null)
                {
                    return resList;
                }

                List<MovementVertex> pathNodes = movementGamestate.movementMatrix.ComputeAstarPath(fromNode, toNode, PositionHelper.CalculateDistance(fromNode.Position, toNode.Position));

                // Starting at 1 skips pathNodes[0], the node nearest the start, in both modes.
                int pathCount = 1;
                
                // A null path leaves the list holding only the start point.
                if (pathNodes != null)
                {
                    if (pureAstar)
                    {
                        for (int i = 1; i < pathNodes.Count; i++)
                        {
                            resList.Add(pathNodes[i].Position.ToVector2());
                        }
                    }
                    else
                    {
                        int lay = -1;
                        if (callingCollider != null)
                        {
                            lay = callingCollider.gameObject.layer;
                            callingCollider.gameObject.layer = IGNORE_RAYCAST_LAYER;
                        }

                        // Iterates on the path to perform linecasts between each node and the destiny
                        for (bool found = false; !found && pathCount < pathNodes.Count; pathCount++)
                        {
                            // Each node is appended before its line to the end is tested, so the
                            // first node with a clear view of endPosition is the last graph point
                            // in the list. For path nodes n0 to n4 where n2 is the first to see
                            // the end, the result is start, n1, n2, end.
                            resList.Add(pathNodes[pathCount].Position.ToVector2());

                            if (!PhysicsHelper.BoldLinecast(pathNodes[pathCount].Position.ToVector2(), endPosition, callingCollider != null ? callingCollider.radius : 0, new string[] { Globals.LayerDictionary.FOOT_COLLIDERS }))
                            {
                                resList.Add(endPosition);
                                found = true;
                            }
                        }

                        if (lay != -1)
                            callingCollider.gameObject.layer = lay;
                    }
                }
            }

            return resList;
        }

        /// <summary>
        /// Finds a later index in inputPath with a clear linecast from the current point, so a
        /// follower can skip points in between. It tries the last index and then halves the index
        /// itself, not its distance from currentPathPoint, until a line is clear or the candidate
        /// is no longer above currentPathPoint + 1. The fallback is currentPathPoint + 1. With
        /// Count 20 and current 3 it tries 19, then 9; 4 ends the loop, so the result is 4 unless
        /// 19 or 9 was clear. The clamp allows a result equal to inputPath.Count. A null path gives
        /// 0.
        /// </summary>
        public static int FindNextSmoothPathPoint(List<MovementVertex> inputPath, int currentPathPoint, CircleCollider2D callingCollider, float radiusMultiplier)
        {
            if (inputPath == null)
            {
                return 0;
            }

            int res = currentPathPoint + 1;
            int current = inputPath.Count - 1;
                       
            int lay = -1;
            if (callingCollider != null)
            {
                lay = callingCollider.gameObject.layer;
                callingCollider.gameObject.layer = IGNORE_RAYCAST_LAYER;
            }

            bool found = false;

            while(!found && current > currentPathPoint + 1)
            {
                // The linecast thickness is the caller's radius scaled by radiusMultiplier, or
                // zero when there is no collider.
                if (!PhysicsHelper.BoldLinecast(inputPath[currentPathPoint].Position.ToVector2(), inputPath[current].Position.ToVector2(), callingCollider != null ? callingCollider.radius * radiusMultiplier : 0, new string[] { Globals.LayerDictionary.FOOT_COLLIDERS }))
                {
                    found = true;
                    res = current;
                }
                else
                {
                    current /= 2;
                }
            }

            if (lay != -1)
                callingCollider.gameObject.layer = lay;

            return Mathf.Clamp(res, 0, inputPath.Count);
        }

        public MovementMatrix GetMovementMatrix()
        {
            return movementGamestate.movementMatrix;
        }

        /// <summary>
        /// Registers a brain
        /// </summary>
        /// <param name="brain"></param>
        public void RegisterBrain(RegisteredBrain brain)
        {
            // The lock keeps the add from interleaving with the worker thread's locked reads and
            // removals. Pause and Unpause only touch entries present when they are called, so a
            // brain registered later keeps its own Paused value.
            lock (registeredBrains) registeredBrains.Add(brain);
        }

        /// <summary>
        /// Only raises a flag. In thread mode, the worker removes entries whose brain is not Alive
        /// on its next pass, even while paused, then clears the flag; entries with a null brain are
        /// kept. The coroutine loop never reads this flag.
        /// </summary>
        public void CleanDeadBrains()
        {
            cleanCycle = true;
        }


        /// <summary>
        /// Returns false when already paused. The flag is set first, so the loops stop before their
        /// next brain; then every registered brain is marked Paused under the lock.
        /// </summary>
        public bool Pause()
        {
            if(!pauseThread)
            {
                pauseThread = true;

                lock (registeredBrains)
                foreach (RegisteredBrain brain in registeredBrains)
                {
                    if (brain.brain != null)
                    {
                        brain.brain.Paused = true;
                    }

                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors Pause: returns false when not paused, otherwise clears the flag and unmarks
        /// every registered brain.
        /// </summary>
        public bool Unpause()
        {
            if (pauseThread)
            {
                pauseThread = false;

                lock (registeredBrains)
                foreach (RegisteredBrain brain in registeredBrains)
                {
                    if (brain.brain != null)
                    {
                        brain.brain.Paused = false;
                    }
                }
                return true;
            }
            return false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// A routine that handles the whole brain logical calculations.
        /// </summary>
        /// <returns></returns>
        IEnumerator ReasoningRoutine_()
        {
            // Runs on the main thread and reasons for one brain per frame, from the last index
            // down; the first step of each sweep refreshes the shared game state. Unlike the
            // thread loop it takes no lock and ignores cleanCycle. It never ends by itself: it
            // only skips work while paused or after continueThread is cleared.
            while (true)
            {
                if (!pauseThread)
                {
                    for (var i = registeredBrains.Count - 1; i >= 0 && !pauseThread && continueThread; i--)
                    {
                        ReasoningRoutine(registeredBrains[i], i == registeredBrains.Count - 1);
                        yield return null;
                    }
                }

                yield return null;
            }
        }

        void ReasoningRoutine_t(Action<Exception> exceptionHandler)
        {
            // Worker-thread loop. Each pass either reasons over every brain or, when a clean is
            // pending and reasoning is paused or not, removes dead brains; then it sleeps 10 ms.
            // The index is checked again under the lock, because entries can be removed after the
            // loop bound was read. An exception from one brain goes to the handler, and the sweep
            // continues with the next.
            while (continueThread)
            {
                if (!pauseThread && !cleanCycle)
                {
                    for (int i = registeredBrains.Count - 1; i >= 0 && !pauseThread && continueThread; i--)
                    {
                        try
                        {
                            lock (registeredBrains)
                            if (i < registeredBrains.Count)
                                ReasoningRoutine(registeredBrains[i], i == registeredBrains.Count - 1);
                        }
                        catch (Exception e)
                        {
                            exceptionHandler(e);
                        }                 
                    }
                }
                else if(cleanCycle)
                {
                    // Runs even while paused. Entries whose brain is null are kept.
                    lock (registeredBrains)
                    for (int i = registeredBrains.Count - 1; i >= 0 ; i--)
                    {
                        if (registeredBrains[i].brain != null)
                        {
                            if (!registeredBrains[i].brain.Alive)
                            {
                                registeredBrains.RemoveAt(i);
                            }
                        }
                    }

                    cleanCycle = false;
                }

                // With no brains, the loop only polls its flags every 10 ms.
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Any earlier thread is aborted before a new one is made. continueThread is set before
        /// Start so that the new loop's first check passes.
        /// </summary>
        void StartThread()
        {
            if (execThread != null)
            {
                execThread.Abort();
            }

            execThread = new Thread(() => ReasoningRoutine_t(ThreadExceptionHandler));
            continueThread = true;

            execThread.Start();
        }

        void ThreadExceptionHandler(Exception e)
        {
            // Called on the worker thread; it logs the message and stack trace to Unity's console.
            Debug.LogError("THREAD EXCEPTION!!!! "+e.Message + " "+e.StackTrace);
        }

        /// <summary>
        /// Common code to be run either on a separate thread or coroutine.
        /// </summary>
        void ReasoningRoutine(RegisteredBrain brain, bool updateGamestate)
        {
            // When updateGamestate is set, every entry with a character writes that character's
            // last position into its faction's dictionary under instanceID, and stores the brain's
            // awareness map when there is a brain. An entry whose brain is dead, or a brainless
            // entry at zero hit points, is removed from its faction's positions instead. This runs
            // once per sweep, before the first brain, so every later brain in the sweep sees
            // positions written at the start of the sweep.
            if(updateGamestate)
            {
                for (int i = 0; i < registeredBrains.Count; i++)
                {
                    if (registeredBrains[i].character != null)
                    {
                        if ((registeredBrains[i].brain == null && registeredBrains[i].character.Health.HitPoints > 0)
                            || (registeredBrains[i].brain != null && registeredBrains[i].brain.Alive))
                        {
                            movementGamestate.factionPositions[registeredBrains[i].character.Faction][registeredBrains[i].instanceID] = ((Vector2)registeredBrains[i].character.CharacterInput.LastPosition).ToPositionClass();

                            if (registeredBrains[i].brain != null)
                            {
                                movementGamestate.awarnessSituation[registeredBrains[i].instanceID] = registeredBrains[i].brain.AwarnessMap;
                            }
                                                
                        }
                        else if (movementGamestate.factionPositions[registeredBrains[i].character.Faction].ContainsKey(registeredBrains[i].instanceID))
                        {
                            movementGamestate.factionPositions[registeredBrains[i].character.Faction].Remove(registeredBrains[i].instanceID);
                        }
                    }
                }
            }

            // Entries with no brain, or a dead one, get no reasoning.
            if (brain.brain != null && brain.brain.Alive)
            {

                if (brain.character != null)
                {

                    // The weapon range comes from WeaponData if present, otherwise from the
                    // throwable weapon, otherwise it stays 0.
                    float weaponRange = 0;
                    if (brain.character.CharacterInput.WeaponData != null)
                    {
                        weaponRange = brain.character.CharacterInput.WeaponData.range;
                    }
                    else if (brain.character.CharacterInput.ThrowableWeapon != null)
                    {
                        weaponRange = brain.character.CharacterInput.ThrowableWeapon.range;
                    }

                    // The brain computes movement, picks a movement behaviour from the same
                    // inputs, advances its pattern, and the result of the executed pattern
                    // replaces the character's AI action parameters.
                    brain.brain.CalculateMovement(
                        brain.character.CharacterInput.LastPosition.x,
                        brain.character.CharacterInput.LastPosition.y,
                        brain.character.CharacterInput.FootRadius,
                        weaponRange,
                        brain.character.CharacterInput.AIPathCurrentVersion,
                        brain.character.CharacterInput.AIPathExecutionPoint,
                        movementGamestate);
                 
                    brain.brain.MovementBehaviour = brain.brain.CalculateMovementBehaviourChange(
                        brain.character.CharacterInput.LastPosition.x,
                        brain.character.CharacterInput.LastPosition.y,
                        weaponRange,
                        brain.character.CharacterInput.AIPathCurrentVersion,
                        brain.character.CharacterInput.AIPathExecutionPoint,
                        movementGamestate);

                
                    brain.brain.CalculateNextPattern();

                    brain.character.CharacterInput.SetAIActionParameters(brain.brain.ExecutePattern(movementGamestate, brain.character.CharacterInput.AIActionParameters));
                }
                else if (brain.critter != null)
                {
                    // Critters use a fixed foot radius of 0.1 and a weapon range of 0. They get
                    // movement and a movement behaviour only; no pattern is computed or executed
                    // for them.
                    brain.brain.CalculateMovement(
                        brain.critter.LastPosition.x,
                        brain.critter.LastPosition.y,
                        0.1f,
                        0,
                        brain.critter.AIPathCurrentVersion,
                        brain.critter.AIPathExecutionPoint,
                        movementGamestate);

                    brain.brain.MovementBehaviour = brain.brain.CalculateMovementBehaviourChange(
                        brain.critter.LastPosition.x,
                        brain.critter.LastPosition.y,
                        0,
                        brain.critter.AIPathCurrentVersion,
                        brain.critter.AIPathExecutionPoint,
                        movementGamestate);
                }
            }


            // The parameter (i == registeredBrains.Count - 1) indicates if it is the last iteration of the loop, that way a reasoner don't execute many times.
        }

        #endregion

        #region Events

        /// <summary>
        /// Pauses both loops and marks every brain dead, so the end handler removes any brain still
        /// dead when loading finishes; brains registered during the load are not marked.
        /// pauseThread is set directly and brains' Paused flags are left alone, so a Pause call
        /// during loading returns false.
        /// </summary>
        void SyncWithLevelLoad_Start(LevelDataClass levelData)
        { 
            pauseThread = true;

            lock (registeredBrains)
            for (int i = registeredBrains.Count - 1; i >= 0; i--)
            {
                if (registeredBrains[i].brain != null)
                {
                    registeredBrains[i].brain.Alive = false;
                }

            }
        }

        /// <summary>
        /// After a failed load nothing changes here, and reasoning stays paused until Unpause is
        /// called. After a success, dead brains are removed, the level's graph replaces the current
        /// one, and reasoning resumes even if Pause had been called before the load.
        /// </summary>
        void SyncWithLevelLoad_End(LevelDataClass levelData, bool loadSuccess)
        {
            if (loadSuccess)
            {
                lock (registeredBrains)
                for(int i = registeredBrains.Count - 1; i >= 0 ; i--)
                {
                    if(registeredBrains[i].brain != null)
                    {
                        if (!registeredBrains[i].brain.Alive)
                        {
                            registeredBrains.RemoveAt(i);
                        }
                    }
                    
                }

                ClearMovementGraph();
                movementGamestate.movementMatrix = levelData.movementGraph;

                if (movementGamestate.movementMatrix != null)
                {
                    // The loaded graph needs this post-processing before it can be searched. A
                    // level with no graph leaves the matrix null, and the FindNearest methods then
                    // find no vertex.
                    movementGamestate.movementMatrix.DeserializationPostProcess();
                }
                else
                {
                    Debug.LogWarning("Level has non AI movement graph!");
                }

                pauseThread = false;
            }
        }

        /// <summary>
        /// Draws each vertex as a wire box half the grid spacing wide, yellow for cover vertices.
        /// An edge is drawn only from its Source vertex, so an edge listed on both of its endpoints
        /// appears once.
        /// </summary>
        void OnDrawGizmos()
        {
            if(movementGamestate != null && movementGamestate.movementMatrix != null && graphDraw)
            {
                Gizmos.color = graphColor;

                foreach (var v in movementGamestate.movementMatrix.Vertices)
                {
                    if(v.IsCover)
                    {
                        Gizmos.color = Color.yellow;
                    }
                    else
                    {
                        Gizmos.color = graphColor;
                    }

                    Gizmos.DrawWireCube(v.Position.ToVector2(), new Vector2(movementGamestate.movementMatrix.Spacing_x/2, movementGamestate.movementMatrix.Spacing_y/2));

                    // For those that has edges
                    if (v.ConnectedEdges != null)
                    {
                        Gizmos.color = graphColor;

                        foreach (var e in v.ConnectedEdges)
                        {
                            if (e.Source == v)
                            {
                                Gizmos.DrawLine(e.Source.Position.ToVector2(), e.Target.Position.ToVector2());
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
