using System.Collections.Generic;
using System.Xml.Serialization;

using ArtificialIntelligence.Core;


namespace ArtificialIntelligence.DataStructures
{
    /// <summary>
    /// A walkable point of the movement graph, or a bare path point when built from coordinates.
    /// A cover vertex carries the arc of directions its cover shields it from.
    /// </summary>
    public class MovementVertex
    {
        public Position Position;

        /// <summary>
        /// Grid cell in the owning MovementMatrix, -1 while the vertex is in none. Edges are
        /// saved by cell, so the level XML keeps no object references.
        /// </summary>
        [XmlAttribute("w")]
        public int Cell_w = -1;
        [XmlAttribute("h")]
        public int Cell_h = -1;

        [XmlAttribute("cover")]
        public bool IsCover;
        /// <summary>
        /// The two directions (radians) bounding the shielded arc, as AIHelper.InsideConvexAngle
        /// takes them.
        /// </summary>
        [XmlAttribute("coverMin")]
        public float CoverAngle_Min;
        [XmlAttribute("coverMax")]
        public float CoverAngle_Max;
        /// <summary>
        /// Distance from the vertex to the centre of its cover; cover search adds it to the
        /// score, so points nearer the cover win.
        /// </summary>
        [XmlAttribute("coverDistance")]
        public float Cover_Distance;
        [XmlAttribute("coverID")]
        public int CoverID;

        /// <summary>
        /// The brain whose path ends here. Other brains skip the vertex in cover search.
        /// </summary>
        [XmlIgnore]
        public AIBrain ReservedFor;

        /// <summary>
        /// Null until the first edge is added, and again once the last one is removed, so an
        /// orphan vertex is told by a null list.
        /// </summary>
        [XmlIgnore]
        public List<MovementEdge> ConnectedEdges;

        public MovementVertex() { }

        public MovementVertex(float x, float y)
        {
            SetPosition(x, y);
        }

        public void SetPosition(float x, float y)
        {
            Position = new Position() { x = x, y = y };
        }

        public void SetCoverAngle(float angleMin, float angleMax, float coverDistance, int coverID)
        {
            IsCover = true;
            CoverAngle_Min = angleMin;
            CoverAngle_Max = angleMax;
            Cover_Distance = coverDistance;
            CoverID = coverID;
        }
    }

    /// <summary>
    /// A weighted link between two vertices, saved as the cells of its ends.
    /// </summary>
    public class MovementEdge
    {
        [XmlIgnore]
        public MovementVertex Source;
        [XmlIgnore]
        public MovementVertex Target;

        [XmlAttribute("from")]
        public int SourceCell;
        [XmlAttribute("to")]
        public int TargetCell;
        [XmlAttribute("weight")]
        public float Weight;

        /// <summary>
        /// The end that is not v.
        /// </summary>
        public MovementVertex Other(MovementVertex v)
        {
            return Source == v ? Target : Source;
        }
    }
}
