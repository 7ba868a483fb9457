using System.Xml.Serialization;
using UnityEngine;
using ArtificialIntelligence.DataStructures;

namespace MapEngine.Serialization
{
    // The records below are the concrete types of the level, light and props lists. The prefab
    // carries the art, colliders and fixed settings of an object and the base record its
    // transform; a record adds only what differs per placement. In the XML each list entry names
    // its record with xsi:type, e.g. <Spawner xsi:type="SerializedMapObject_CharacterSpawner">.

    #region Map Objects

    /// <summary>
    /// A placed MapObject: prefab, transform and id (set by the base) are all it needs.
    /// </summary>
    public class SerializedMapObject_MapObject : SerializedMapObject<MapObject>
    {
    }

    /// <summary>
    /// A placed cover; the prefab holds its cover settings.
    /// </summary>
    public class SerializedMapObject_CoverObject : SerializedMapObject<CoverObject>
    {
    }

    #endregion

    #region Spawners and Powerups

    /// <summary>
    /// A character spawner with its per-placement settings; the spawner prefab names the character
    /// and its data.
    /// </summary>
    public class SerializedMapObject_CharacterSpawner : SerializedMapObject<CharacterSpawner>
    {
        #region Public Enumerators

        public enum SpawnMode
        {
            /// <summary>
            /// Spawns under the prefab's control mode, when its trigger and delay allow.
            /// </summary>
            Spawn,
            /// <summary>
            /// The level's player start: the spawner instantiates the player. A level that forces
            /// its respawn position moves an existing player here instead.
            /// </summary>
            Instantiate
        }

        #endregion


        #region Public Variables

        [XmlAttribute("mode")]
        public SpawnMode mode = SpawnMode.Spawn;

        /// <summary>
        /// Name given to the spawned character, by which scripts and patrols find it; empty keeps
        /// the prefab's.
        /// </summary>
        [XmlAttribute("nameOverride")]
        public string characterName;

        [XmlAttribute("tagOverride")]
        public string tagOverride;

        [XmlAttribute("startingBehaviour")]
        public MovementBehaviours startingBehaviour;

        [XmlAttribute("triggered")]
        public bool triggered;

        [XmlAttribute("delay")]
        public float spawnDelay;

        [XmlAttribute("spawnAngle")]
        public float spawnAngle = 180;

        [XmlAttribute("idleRotationAngle")]
        public float idleRotationAngle = 90;

        [XmlAttribute("playerAware")]
        public bool alreadyAwareOfPlayer;

        [XmlAttribute("permanent")]
        public bool permanent;

        [XmlAttribute("difficulty")]
        public int minimumDifficulty;

        /// <summary>
        /// The checkpoint this spawner belongs to: once a checkpoint with this index or a later one
        /// is saved, a reload leaves the spawner idle. 0 means it always spawns.
        /// </summary>
        [XmlAttribute("checkpointIndex")]
        public int checkpointIndex;

        #endregion


        #region Public Methods

        public override GameObject CreateMapObject(out bool isPrefab)
        {
            GameObject created = base.CreateMapObject(out isPrefab);
            CharacterSpawner spawner = created.GetComponent<CharacterSpawner>();

            if (mode == SpawnMode.Instantiate)
                spawner.controllerMode = CharacterInput.ControllerMode.HumanPlayer;
            if (!string.IsNullOrEmpty(characterName))
                spawner.characterName = characterName;
            if (!string.IsNullOrEmpty(tagOverride))
                spawner.tagOverride = tagOverride;

            spawner.startingBehaviour = startingBehaviour;
            spawner.triggered = triggered;
            spawner.spawnDelay = spawnDelay;
            spawner.spawnAngle = spawnAngle;
            spawner.idleRotationAngle = idleRotationAngle;
            spawner.alreadyAwareOfPlayer = alreadyAwareOfPlayer;
            spawner.permanent = permanent;
            spawner.minimumDifficulty = minimumDifficulty;
            spawner.CheckpointIndex = checkpointIndex;

            return created;
        }

        #endregion
    }

    /// <summary>
    /// A placed powerup; the prefab is the powerup itself.
    /// </summary>
    public class SerializedMapObject_PowerUp : SerializedMapObject<PickablePowerup>
    {
        #region Public Variables

        /// <summary>
        /// Once a checkpoint with this index or a later one is saved, a reload leaves the powerup
        /// out if it was picked. 0 means it always comes back.
        /// </summary>
        [XmlAttribute("checkpointIndex")]
        public int checkpointIndex;

        #endregion


        #region Public Methods

        public override GameObject CreateMapObject(out bool isPrefab)
        {
            GameObject created = base.CreateMapObject(out isPrefab);
            created.GetComponent<PickablePowerup>().CheckpointIndex = checkpointIndex;
            return created;
        }

        #endregion
    }

    /// <summary>
    /// A vehicle spawner with its per-placement settings; the prefab holds the vehicle prefabs.
    /// </summary>
    public class SerializedMapObject_VehicleSpawner : SerializedMapObject<VehicleSpawner>
    {
        #region Public Variables

        [XmlAttribute("triggered")]
        public bool triggered;

        [XmlAttribute("count")]
        public int spawnCount = 1;

        [XmlAttribute("delay")]
        public float spawnDelay;

        [XmlAttribute("spawnAngle")]
        public float spawnAngle;

        #endregion


        #region Public Methods

        public override GameObject CreateMapObject(out bool isPrefab)
        {
            GameObject created = base.CreateMapObject(out isPrefab);
            VehicleSpawner spawner = created.GetComponent<VehicleSpawner>();

            spawner.triggered = triggered;
            spawner.spawnCount = spawnCount;
            spawner.spawnDelay = spawnDelay;
            spawner.spawnAngle = spawnAngle;

            return created;
        }

        #endregion
    }

    #endregion

    #region Areas

    /// <summary>
    /// A warp zone. Without a prefab the zone is a box collider of size S around P.
    /// </summary>
    public class SerializedMapObject_WarpZone : SerializedMapObject<WarpZone>
    {
        #region Public Variables

        [XmlAttribute("mode")]
        public WarpZone.WarpMode mode;

        /// <summary>
        /// Level loaded by a LoadMap warp, by its name under Serialized/LevelData.
        /// </summary>
        [XmlAttribute("map")]
        public string mapTarget;

        [XmlAttribute("warpID")]
        public string warpID;

        [XmlAttribute("targetID")]
        public string warpTargetID;

        [XmlAttribute("outboundDirection")]
        public WarpZone.FixedOutboundDirection outboundDirectionOverride;

        [XmlAttribute("arrowDirection")]
        public WarpZone.FixedOutboundDirection showTutorialArrow;

        [XmlAttribute("arrowTimeout")]
        public float arrowTimeout;

        [XmlAttribute("arrowOffset")]
        public float[] arrowOffset = new float[2];

        #endregion


        #region Public Methods

        public override GameObject CreateMapObject(out bool isPrefab)
        {
            GameObject created = base.CreateMapObject(out isPrefab);
            WarpZone warp = created.GetComponent<WarpZone>();
            if (warp == null)
            {
                // The collider goes first, since the zone takes it in Awake.
                created.AddComponent<BoxCollider2D>().size = Vector2.one;
                warp = created.AddComponent<WarpZone>();
            }

            warp.mode = mode;
            warp.mapTarget = mapTarget;
            warp.warpID = warpID;
            warp.warpTargetID = warpTargetID;
            warp.outboundDirectionOverride = outboundDirectionOverride;
            warp.showTutorialArrow = showTutorialArrow;
            warp.arrowTimeout = arrowTimeout;
            // XmlSerializer leaves the array null when the attribute is absent.
            if (arrowOffset != null)
                warp.arrowOffset = new Vector2(arrowOffset[0], arrowOffset[1]);

            return created;
        }

        #endregion
    }

    /// <summary>
    /// A map area: the rect of size S centred on P. A tag groups areas for MapRenderer.TaggedAreas.
    /// </summary>
    public class SerializedMapObject_MapArea : SerializedMapObject<MapArea>
    {
        #region Public Variables

        [XmlAttribute("tag")]
        public string tag;

        [XmlAttribute("type")]
        public MapArea.AreaType areaType;

        [XmlAttribute("areaID")]
        public string areaID;

        #endregion


        #region Public Methods

        public override GameObject CreateMapObject(out bool isPrefab)
        {
            GameObject created = base.CreateMapObject(out isPrefab);
            MapArea area = created.GetComponent<MapArea>();
            if (area == null)
                area = created.AddComponent<MapArea>();

            area.tag = tag;
            area.areaType = areaType;
            area.areaID = areaID;
            area.bounds = new Rect(position[0] - scale[0] * 0.5f, position[1] - scale[1] * 0.5f, scale[0], scale[1]);

            return created;
        }

        #endregion
    }

    #endregion

    #region Lights and Props

    /// <summary>
    /// A light source, with its blink/intensity effect and links when it has one.
    /// </summary>
    public class SerializedMapObject_LightSource : SerializedMapObject<LightSource>
    {
        #region Public Variables

        [XmlElement("FX")]
        public SerializedLightSource_FX fx = null;

        #endregion


        #region Public Methods

        public override GameObject CreateMapObject(out bool isPrefab)
        {
            GameObject created = base.CreateMapObject(out isPrefab);
            if (fx != null)
                fx.AddToSource(created.GetComponent<LightSource>());

            return created;
        }

        #endregion
    }

    /// <summary>
    /// A cable prop: the MapObjects its ends hang on, by saved id (0 for none), and the offset of
    /// each end from its object (or its world point without one).
    /// </summary>
    public class SerializedMapObject_CableRenderer : SerializedMapObject<CableRenderer>
    {
        #region Public Variables

        [XmlElement("Start")]
        public int startObjectID = 0;

        [XmlElement("End")]
        public int endObjectID = 0;

        [XmlAttribute("StartOffset")]
        public float[] startOffset = new float[2];

        [XmlAttribute("EndOffset")]
        public float[] endOffset = new float[2];

        #endregion


        #region Public Methods

        public override GameObject CreateMapObject(out bool isPrefab)
        {
            GameObject created = base.CreateMapObject(out isPrefab);
            CableRenderer cable = created.GetComponent<CableRenderer>();

            cable.startOffset = new Vector2(startOffset[0], startOffset[1]);
            cable.endOffset = new Vector2(endOffset[0], endOffset[1]);
            DeferredDeserialization(cable);

            return created;
        }

        /// <summary>
        /// Links the ends whose object is already loaded; the rest are queued and retried by
        /// ObjectDictionary.LinkWaitingObjects.
        /// </summary>
        public override void DeferredDeserialization(CableRenderer deserializedInstance)
        {
            base.DeferredDeserialization(deserializedInstance);
            if (startObjectID != 0)
                deserializedInstance.startObject = ObjectDictionary.LinkObject(this, deserializedInstance, startObjectID);
            if (endObjectID != 0)
                deserializedInstance.endObject = ObjectDictionary.LinkObject(this, deserializedInstance, endObjectID);
        }

        #endregion
    }

    #endregion
}
