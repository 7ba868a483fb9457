using System;
using System.Collections.Generic;
using System.Xml.Serialization;


namespace ArtificialIntelligence.DataStructures
{
    /// <summary>
    /// Walkable graph laid on a grid of width × height cells. Cell [w, h] sits near
    /// (Pivot_x + w * Spacing_x, Pivot_y - h * Spacing_y): rows run downward. A cell holds one
    /// vertex or none. Saved in the level XML as its vertex and edge lists; after loading,
    /// DeserializationPostProcess rebuilds the grid, the links and the cover cache.
    /// </summary>
    public class MovementMatrix
    {
        [XmlAttribute("width")]
        public int Width;
        [XmlAttribute("height")]
        public int Height;
        /// <summary>
        /// False makes every edge walkable both ways.
        /// </summary>
        [XmlAttribute("directed")]
        public bool Directed;
        [XmlAttribute("pivotX")]
        public float Pivot_x;
        [XmlAttribute("pivotY")]
        public float Pivot_y;
        [XmlAttribute("spacingX")]
        public float Spacing_x = 1f;
        [XmlAttribute("spacingY")]
        public float Spacing_y = 1f;

        [XmlArray("Vertices"), XmlArrayItem("V")]
        public List<MovementVertex> Vertices = new List<MovementVertex>();

        [XmlArray("Edges"), XmlArrayItem("E")]
        public List<MovementEdge> Edges = new List<MovementEdge>();

        [XmlIgnore]
        public MovementVertex[,] Matrix = new MovementVertex[0, 0];

        /// <summary>
        /// The cover vertices, as of the last DeserializationPostProcess.
        /// </summary>
        [XmlIgnore]
        public List<MovementVertex> CoverPointsCache = new List<MovementVertex>();

        /// <summary>
        /// For the XML serializer; DeserializationPostProcess completes it.
        /// </summary>
        public MovementMatrix() { }

        public MovementMatrix(int width, int height, bool directed, float pivot_x, float pivot_y, float spacing_x, float spacing_y)
        {
            Width = width;
            Height = height;
            Directed = directed;
            Pivot_x = pivot_x;
            Pivot_y = pivot_y;
            Spacing_x = spacing_x;
            Spacing_y = spacing_y;
            Matrix = new MovementVertex[width, height];
        }

        /// <summary>
        /// Puts v in cell [w, h]; null empties it. A vertex it replaces leaves the graph with
        /// its edges.
        /// </summary>
        public void AddVertex(MovementVertex v, int w, int h)
        {
            MovementVertex old = Matrix[w, h];
            if (old != null && old != v)
            {
                if (old.ConnectedEdges != null)
                    foreach (MovementEdge e in old.ConnectedEdges.ToArray())
                        RemoveEdge(e);
                Vertices.Remove(old);
                old.Cell_w = old.Cell_h = -1;
            }

            Matrix[w, h] = v;
            if (v != null && old != v)
            {
                v.Cell_w = w;
                v.Cell_h = h;
                Vertices.Add(v);
            }
        }

        /// <summary>
        /// Links two vertices already placed in the grid.
        /// </summary>
        public void AddEdge(MovementVertex source, MovementVertex target, float weight)
        {
            Link(new MovementEdge()
            {
                Source = source,
                Target = target,
                SourceCell = source.Cell_h * Width + source.Cell_w,
                TargetCell = target.Cell_h * Width + target.Cell_w,
                Weight = weight
            });
        }

        /// <summary>
        /// Rebuilds the grid, the vertex links and CoverPointsCache from the saved lists.
        /// Running it again gives the same graph.
        /// </summary>
        public void DeserializationPostProcess()
        {
            Matrix = new MovementVertex[Width, Height];
            CoverPointsCache = new List<MovementVertex>();
            foreach (MovementVertex v in Vertices)
            {
                Matrix[v.Cell_w, v.Cell_h] = v;
                v.ConnectedEdges = null;
                if (v.IsCover)
                    CoverPointsCache.Add(v);
            }

            List<MovementEdge> saved = Edges;
            Edges = new List<MovementEdge>();
            foreach (MovementEdge e in saved)
            {
                e.Source = Matrix[e.SourceCell % Width, e.SourceCell / Width];
                e.Target = Matrix[e.TargetCell % Width, e.TargetCell / Width];
                if (e.Source != null && e.Target != null)
                    Link(e);
            }
        }

        /// <summary>
        /// The vertex nearest to position among the cells around the one it falls in, or null
        /// when those cells hold none (or position is off the grid).
        /// </summary>
        public MovementVertex FindNearestVertexToPosition(Position position)
        {
            int cw = (int)Math.Round((position.x - Pivot_x) / Spacing_x);
            int ch = (int)Math.Round((Pivot_y - position.y) / Spacing_y);
            MovementVertex nearest = null;
            float nearestDistance = float.MaxValue;

            for (int w = Math.Max(cw - 1, 0); w <= Math.Min(cw + 1, Width - 1); w++)
            {
                for (int h = Math.Max(ch - 1, 0); h <= Math.Min(ch + 1, Height - 1); h++)
                {
                    MovementVertex v = Matrix[w, h];
                    if (v == null)
                        continue;
                    float distance = PositionHelper.CalculateDistance(v.Position, position);
                    if (distance < nearestDistance)
                    {
                        nearest = v;
                        nearestDistance = distance;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Shortest path by A*, start and target included, or null when there is none or when
        /// target lies farther than maxWalkDistance, in a straight line, from start. The way there
        /// may go around whatever lies between (AIExecutor.FindPath passes the straight distance).
        /// </summary>
        public List<MovementVertex> ComputeAstarPath(MovementVertex start, MovementVertex target, float maxWalkDistance)
        {
            if (start == null || target == null || PositionHelper.CalculateDistance(start.Position, target.Position) > maxWalkDistance)
                return null;

            // Search state lives here, not on the vertices, so brains on other threads can
            // search the same graph.
            Dictionary<MovementVertex, float> cost = new Dictionary<MovementVertex, float>() { { start, 0f } };
            Dictionary<MovementVertex, MovementVertex> cameFrom = new Dictionary<MovementVertex, MovementVertex>();
            PriorityQueue<MovementVertex, float> open = new PriorityQueue<MovementVertex, float>();
            open.Enqueue(start, 0f);

            MovementVertex current;
            while (open.TryDequeue(out current, out _))
            {
                if (current == target)
                {
                    List<MovementVertex> path = new List<MovementVertex>() { target };
                    while (current != start)
                    {
                        current = cameFrom[current];
                        path.Insert(0, current);
                    }
                    return path;
                }
                if (current.ConnectedEdges == null)
                    continue;

                foreach (MovementEdge e in current.ConnectedEdges)
                {
                    MovementVertex next = e.Other(current);
                    float nextCost = cost[current] + e.Weight;
                    float known;
                    if (cost.TryGetValue(next, out known) && known <= nextCost)
                        continue;

                    cost[next] = nextCost;
                    cameFrom[next] = current;
                    open.Enqueue(next, nextCost + PositionHelper.CalculateDistance(next.Position, target.Position));
                }
            }
            return null;
        }

        private void Link(MovementEdge e)
        {
            Edges.Add(e);
            AddTo(e.Source, e);
            if (!Directed)
                AddTo(e.Target, e);
        }

        private static void AddTo(MovementVertex v, MovementEdge e)
        {
            if (v.ConnectedEdges == null)
                v.ConnectedEdges = new List<MovementEdge>();
            v.ConnectedEdges.Add(e);
        }

        private void RemoveEdge(MovementEdge e)
        {
            Edges.Remove(e);
            foreach (MovementVertex v in new MovementVertex[] { e.Source, e.Target })
            {
                if (v.ConnectedEdges != null && v.ConnectedEdges.Remove(e) && v.ConnectedEdges.Count == 0)
                    v.ConnectedEdges = null;
            }
        }
    }
}
