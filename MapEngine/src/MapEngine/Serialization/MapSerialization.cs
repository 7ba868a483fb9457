/*
 * Declares a class-level attribute that tags a component type with one of a fixed set of map
 * serialization kinds. SerializedMapObject.GetSerizationType reads it from a transform's
 * components to decide how that object is stored.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
using ArtificialIntelligence.DataStructures;

namespace MapEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MapSerialization : System.Attribute
    {
        #region Public Enumerators

        public enum MapSerializationType
        {
            /// <summary>
            /// Default kind; GetSerizationType also returns it when no component on the transform
            /// carries the attribute.
            /// </summary>
            Unknown,
            GenericPrefab,
            Warp,
            MapObject,
            CharacterSpawner,
            VehicleSpawner,
            Cover,
            MapArea,
            LightSource,
            CableRenderer,
            PowerUp
        }

        #endregion


        #region Public Variables

        public MapSerializationType serializationType = MapSerializationType.Unknown;

        #endregion


        #region Constructor

        public MapSerialization(MapSerializationType type)
        {
            serializationType = type;
        }

        #endregion
    }
}
