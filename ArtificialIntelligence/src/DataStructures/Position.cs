/*
 * Serializable 2D point with float x and y coordinates.
 */
using System;


namespace ArtificialIntelligence.DataStructures
{
    [Serializable]
    public struct Position
    {
        /// <summary>
        /// XmlSerializer writes both fields as XML attributes named x and y rather than as child
        /// elements.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("x")]
        public float x;

        [System.Xml.Serialization.XmlAttribute("y")]
        public float y;
    }
}
