/*
 * Defines the XML data model for a map: level, light and props documents, each a SerializedClass
 * saved and loaded whole. Each document holds lists of SerializedMapObject<T> records and
 * SerializedCollider2D shapes. On load, a record's CreateMapObject rebuilds a GameObject and
 * registers any MapObject in the static ObjectDictionary under its stored ID. Records that point
 * at other objects by ID, such as light effects, ask ObjectDictionary for the link; a miss is
 * queued, and LinkWaitingObjects must run once the targets exist. PathNames and
 * SerializationLogger supply backslash-based resource paths and prefixed log messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using ArtificialIntelligence;
using ArtificialIntelligence.DataStructures;
using MapEngine;

namespace MapEngine.Serialization
{
    #region Level Data

    /// <summary>
    /// Root document for one level: scalar settings are written as XML attributes, and the placed
    /// objects are grouped into named child lists.
    /// </summary>
    public class LevelDataClass : SerializedClass
    {
        #region Public Variables

        [XmlAttribute("name")]
        public string levelName = null;
        [XmlAttribute("background")]
        public string backgroundPath = null;
        [XmlAttribute("foreground")]
        public string foregroundPath = null;

        [XmlAttribute("forceRespawnPosition")]
        public bool forceRespawnPosition = false;

        [XmlAttribute("forbid2P")]
        public bool forbidSecondPlayer = false;

        [XmlIgnore]
        public MapRenderer.ZoomMode? zoomMode = null;
        /// <summary>
        /// XmlSerializer cannot write a nullable as an attribute, so zoomMode goes through this
        /// value and its Specified flag: written only when set, left null when absent.
        /// </summary>
        [XmlAttribute("zoomLevel")]
        public MapRenderer.ZoomMode ZoomModeAttribute { get { return zoomMode.GetValueOrDefault(); } set { zoomMode = value; } }
        /// <summary>
        /// The setter is empty because reading the attribute already assigns zoomMode through
        /// ZoomModeAttribute; the getter alone decides whether the attribute is written.
        /// </summary>
        [XmlIgnore]
        public bool ZoomModeAttributeSpecified { get { return zoomMode.HasValue; } set { } }

        [XmlAttribute("interior_ceil")]
        public bool isInterior = false;

        [XmlAttribute("fx_rain")]
        public bool effects_rain = false;

        [XmlAttribute("arena")]
        public bool isArena = false;

        /// <summary>
        /// Single collider describing the map's bounds, written as a child element named after the
        /// field.
        /// </summary>
        public SerializedCollider2D mapBounds = null;

        [XmlElement]
        public MovementMatrix movementGraph = null;

        [XmlElement("Music")]
        public MusicData musicData;

        /// <summary>
        /// Each XmlArray/XmlArrayItem pair fixes the wrapper and item element names, so renaming
        /// them changes the file format and older files stop loading into that list.
        /// </summary>
        [XmlArray("PatrolData"), XmlArrayItem("PatrolPath")]
        public List<PatrolPathData> patrolData = new List<PatrolPathData>();

        [XmlArray("WarpAreas"), XmlArrayItem("Warp")]
        public List<SerializedMapObject<WarpZone>> warpZones = new List<SerializedMapObject<WarpZone>>();

        [XmlArray("MapAreas"), XmlArrayItem("Area")]
        public List<SerializedMapObject<MapArea>> mapAreas = new List<SerializedMapObject<MapArea>>();

        [XmlArray("MapObjects"), XmlArrayItem("MapObj")]
        public List<SerializedMapObject<MapObject>> mapObjects = new List<SerializedMapObject<MapObject>>();

        [XmlArray("Spawners"), XmlArrayItem("Spawner")]
        public List<SerializedMapObject<CharacterSpawner>> spawners = new List<SerializedMapObject<CharacterSpawner>>();

        [XmlArray("Powerups"), XmlArrayItem("Powerup")]
        public List<SerializedMapObject<PickablePowerup>> powerups = new List<SerializedMapObject<PickablePowerup>>();

        [XmlArray("Spawners_Vehicles"), XmlArrayItem("Spawner_Vehicle")]
        public List<SerializedMapObject<VehicleSpawner>> spawners_vehicles = new List<SerializedMapObject<VehicleSpawner>>();

        [XmlArray("Covers"), XmlArrayItem("Cover")]
        public List<SerializedMapObject<CoverObject>> covers = new List<SerializedMapObject<CoverObject>>();

        /// <summary>
        /// Records whose only stored component is Transform, so CreateMapObject restores just the
        /// prefab, name, transform and IDs.
        /// </summary>
        [XmlArray("GenericPrefabs"), XmlArrayItem("prefab")]
        public List<SerializedMapObject<Transform>> genericPrefabs = new List<SerializedMapObject<Transform>>();

        /// <summary>
        /// Static and solid colliders share the item name "collider" but sit under different
        /// wrapper elements, which keeps the two lists apart on load.
        /// </summary>
        [XmlArray("StaticColliders"), XmlArrayItem("collider")]
        public List<SerializedCollider2D> staticColliders = new List<SerializedCollider2D>();
        [XmlArray("SolidColliders"), XmlArrayItem("collider")]
        public List<SerializedCollider2D> solidColliders = new List<SerializedCollider2D>();
        #endregion

        #region Public Classes

        /// <summary>
        /// One patrol route for a named character, stored as a list of 2D points plus a separate
        /// array of timeouts.
        /// </summary>
        public class PatrolPathData
        {
            public string characterName;

            public bool reverse;

            public List<Vector2> patrolPoints;

            public float[] timeouts;

            public void SetReverse(bool reverse)
            {
                this.reverse = reverse;
            }
        }

        /// <summary>
        /// Value type, so a level without a Music element still gets a default MusicData with a
        /// null name; the nullable ints are written only when set.
        /// </summary>
        public struct MusicData
        {
            public string musicName;
            public bool forceStart;
            public int? forceStartIfPartIsLess;
            public int? forcePart;
        }

        #endregion


        #region Public Methods

        public override void Save(string filename)
        {
            base.Save(filename, this);
        }

        public static new LevelDataClass Load(string filename)
        {
            return SerializedClass.Load<LevelDataClass>(filename);
        }
        public static new LevelDataClass Load(TextAsset xmlData)
        {
            return SerializedClass.Load<LevelDataClass>(xmlData);
        }

        #endregion
    }

    #endregion

    #region Light Data

    /// <summary>
    /// Separate document holding only light source records, saved and loaded on its own.
    /// </summary>
    public class LightDataClass : SerializedClass
    {
        #region Public Variables

        [XmlArray("LightSources"), XmlArrayItem("source")]
        public List<SerializedMapObject<LightSource>> lightSources = new List<SerializedMapObject<LightSource>>();

        #endregion


        #region Public Methods

        public override void Save(string filename)
        {
            base.Save(filename, this);
        }

        public static new LightDataClass Load(string filename)
        {
            return SerializedClass.Load<LightDataClass>(filename);
        }

        public static new LightDataClass Load(TextAsset xmlData)
        {
            return SerializedClass.Load<LightDataClass>(xmlData);
        }

        #endregion
    }

    #endregion

    #region Props/Set Dressing Data

    /// <summary>
    /// Separate document for set dressing: generic props, cable renderers and prop colliders.
    /// </summary>
    public class PropsDataClass : SerializedClass
    {
        #region Public Variables

        [XmlArray("GenericProps"), XmlArrayItem("prop")]
        public List<SerializedMapObject<MonoBehaviour>> genericProps = new List<SerializedMapObject<MonoBehaviour>>();

        [XmlArray("CableRenderers"), XmlArrayItem("cable")]
        public List<SerializedMapObject<CableRenderer>> cableRenderers = new List<SerializedMapObject<CableRenderer>>();

        [XmlArray("PropColliders"), XmlArrayItem("propCollider")]
        public List<SerializedCollider2D> propColliders = new List<SerializedCollider2D>();

        #endregion


        #region Public Methods

        public override void Save(string filename)
        {
            base.Save(filename, this);
        }

        public static new PropsDataClass Load(string filename)
        {
            return SerializedClass.Load<PropsDataClass>(filename);
        }

        public static new PropsDataClass Load(TextAsset xmlData)
        {
            return SerializedClass.Load<PropsDataClass>(xmlData);
        }

        /// <summary>
        /// Total of the three lists, for example 2 props, 1 cable and 3 colliders give 6.
        /// </summary>
        public int PropsCount()
        {
            return genericProps.Count + cableRenderers.Count + propColliders.Count;
        }

        #endregion
    }

    #endregion


    #region MapObject Serialization / Deserialization

    /// <summary>
    /// Non-generic base that hosts static helpers which need no component type parameter.
    /// </summary>
    public abstract class SerializedMapObject
    {
        #region Public Static Methods

        public static MapSerialization.MapSerializationType GetSerizationType(Transform t)
        {
            // Components are checked in the order GetComponents returns them, and the first one
            // whose class carries MapSerialization decides the kind.
            foreach (Component component in t.GetComponents<Component>())
            {
                MapSerialization att = (MapSerialization)System.Attribute.GetCustomAttribute(component.GetType(), typeof(MapSerialization));
                if (att != null)
                    return att.serializationType;
            }

            return MapSerialization.MapSerializationType.Unknown;
        }

        #endregion
    }


    /// <summary>
    /// The XmlInclude list lets XmlSerializer write and read these derived record types where a
    /// SerializedMapObject&lt;T&gt; is expected, marking each with xsi:type.
    /// </summary>
    [XmlInclude(typeof(SerializedMapObject_WarpZone))]
    [XmlInclude(typeof(SerializedMapObject_MapObject))]
    [XmlInclude(typeof(SerializedMapObject_CoverObject))]
    [XmlInclude(typeof(SerializedMapObject_CharacterSpawner))]
    [XmlInclude(typeof(SerializedMapObject_VehicleSpawner))]
    [XmlInclude(typeof(SerializedMapObject_MapArea))]
    [XmlInclude(typeof(SerializedMapObject_LightSource))]
    [XmlInclude(typeof(SerializedMapObject_CableRenderer))]
    [XmlInclude(typeof(SerializedMapObject_PowerUp))]
    [XmlRoot("MapObject")]
    public class SerializedMapObject<T> : SerializedClass where T : Component
    {
        #region Public Variables

        /// <summary>
        /// Short attribute names keep level files compact; N is the GameObject name restored by
        /// CreateMapObject.
        /// </summary>
        [XmlAttribute("N")]
        public string name;

        [XmlAttribute("U_ID")]
        public string uniqueID;

        /// <summary>
        /// Stored as the MapObject id on load and used as the ObjectDictionary key that other
        /// records link to.
        /// </summary>
        [XmlAttribute("ID")]
        public int instanceID;

        /// <summary>
        /// Path passed to Resources.Load; null or empty means the object is rebuilt as an empty
        /// GameObject.
        /// </summary>
        [XmlAttribute("Prefab")]
        public string prefabPath = null;

        [XmlIgnore]
        public bool? disabled;
        /// <summary>
        /// Attribute form of disabled, written only when it has a value (see
        /// LevelDataClass.ZoomModeAttribute).
        /// </summary>
        [XmlAttribute("Disabled")]
        public bool DisabledAttribute { get { return disabled.GetValueOrDefault(); } set { disabled = value; } }
        [XmlIgnore]
        public bool DisabledAttributeSpecified { get { return disabled.HasValue; } set { } }


        /// <summary>
        /// Float arrays written as attributes become space-separated lists; each holds x, y, z and
        /// must keep three entries because CreateMapObject indexes 0 to 2.
        /// </summary>
        [XmlAttribute("P")]
        public float[] position = new float[3];
        [XmlAttribute("R")]
        public float[] rotation = new float[3];
        [XmlAttribute("S")]
        public float[] scale = new float[3];

        #endregion


        #region Constructor

        /// <summary>
        /// Parameterless constructor required by XmlSerializer to create instances while reading.
        /// </summary>
        public SerializedMapObject()
        {
        }

        #endregion


        #region Public Methods

        public override void Save(string filename)
        {
            base.Save(filename, this);
        }

        /// <summary>
        /// Captures local scale but world position and world rotation, which CreateMapObject writes
        /// back to the same spaces.
        /// </summary>
        public void SetTransform(Transform t)
        {
            scale[0] = t.localScale.x;
            scale[1] = t.localScale.y;
            scale[2] = t.localScale.z;

            position[0] = t.position.x;
            position[1] = t.position.y;
            position[2] = t.position.z;

            // Rotation is kept as Euler angles in degrees and rebuilt with Quaternion.Euler on
            // load.
            rotation[0] = t.rotation.eulerAngles.x;
            rotation[1] = t.rotation.eulerAngles.y;
            rotation[2] = t.rotation.eulerAngles.z;
        }

        /// <summary>
        /// Rebuilds a GameObject from this record: prefab instance or empty object, then name,
        /// transform, unique ID, MapObject registration and active state. isPrefab reports whether
        /// the prefab was found and instantiated.
        /// </summary>
        public virtual GameObject CreateMapObject(out bool isPrefab)
        {
            GameObject created = null;
            isPrefab = false;

            if (!string.IsNullOrEmpty(prefabPath))
            {
                GameObject prefab = Resources.Load<GameObject>(prefabPath);
                if (prefab != null)
                    created = GameObject.Instantiate(prefab);
            }
            // Falls back to an empty GameObject both when no prefab path is set and when
            // Resources.Load finds nothing.
            if (created == null)
                created = new GameObject();
            else
                isPrefab = true;

            created.name = this.name;

            created.transform.position = new Vector3(position[0], position[1], position[2]);
            created.transform.rotation = Quaternion.Euler(new Vector3(rotation[0], rotation[1], rotation[2]));
            created.transform.localScale = new Vector3(scale[0], scale[1], scale[2]);

            // Reuses a ScriptUniqueID already on the prefab instead of adding a second one.
            if (!string.IsNullOrEmpty(uniqueID))
            {
                MapEngine.ScriptManager.ScriptUniqueID newUID = created.GetComponent<MapEngine.ScriptManager.ScriptUniqueID>();
                if (newUID == null)
                    newUID = created.AddComponent<MapEngine.ScriptManager.ScriptUniqueID>();

                newUID.SetUniqueID(uniqueID);
            }

            // Registering here is what lets later LinkObject calls find this object by instanceID;
            // if the ID is already indexed, the earlier object keeps it.
            if (created.GetComponent<MapObject>() != null)
            {
                created.GetComponent<MapObject>().id = instanceID;
                ObjectDictionary.AddObject(created.GetComponent<MapObject>());
            }

            // Deactivation comes last, after the object is named, placed and registered; a null or
            // false value leaves it active.
            if (disabled.HasValue && disabled.Value == true)
                created.SetActive(false);

            return created;
        }

        /// <summary>
        /// Hook for subclasses to resolve links to other objects; the base does nothing.
        /// </summary>
        public virtual void DeferredDeserialization(T deserializedInstance)
        {
        }

        #endregion
    }

    #endregion

    #region ObjectDictionary

    /// <summary>
    /// Process-wide state shared by all loads: an index of MapObjects by id and a queue of
    /// instances whose links could not yet be resolved.
    /// </summary>
    static class ObjectDictionary
    {
        #region Public Static Variables

        public static Dictionary<int, MapObject> objectIndex = new Dictionary<int, MapObject>();

        /// <summary>
        /// Keyed by the instance needing the link, with the record that will resolve it as the
        /// value, so each instance is queued once.
        /// </summary>
        public static Dictionary<object, SerializedClass> awaitingLinks = new Dictionary<object, SerializedClass>();

        #endregion


        #region Public Static Method

        /// <summary>
        /// First registration wins; a later MapObject with the same id is ignored.
        /// </summary>
        public static void AddObject(MapObject mapObj)
        {
            if (!objectIndex.ContainsKey(mapObj.id))
                objectIndex.Add(mapObj.id, mapObj);
        }

        /// <summary>
        /// Returns the indexed MapObject for id, or queues the requesting instance and returns null
        /// so the caller can retry through LinkWaitingObjects.
        /// </summary>
        public static MapObject LinkObject(SerializedClass requestingClass, object requestingInstance, int id)
        {
            if (objectIndex.ContainsKey(id))
                return objectIndex[id];

            // An instance with two missing links, such as anchor and mask, is still queued only
            // once, and its single deferred pass resolves both.
            if (!awaitingLinks.ContainsKey(requestingInstance))
                awaitingLinks.Add(requestingInstance, requestingClass);

            return null;
        }

        /// <summary>
        /// Replays DeferredDeserialization for every queued instance once all objects are
        /// registered, then empties the queue.
        /// </summary>
        public static void LinkWaitingObjects()
        {
            foreach (var keyValuePair in awaitingLinks)
            {
                // Only cable renderer and light effect records are handled; any other queued
                // record type throws NotImplementedException.
                if (keyValuePair.Value is SerializedMapObject_CableRenderer)
                    ((SerializedMapObject_CableRenderer)keyValuePair.Value).DeferredDeserialization((CableRenderer)keyValuePair.Key);
                else if (keyValuePair.Value is SerializedLightSource_FX)
                    ((SerializedLightSource_FX)keyValuePair.Value).DeferredDeserialization((LightSource_FX)keyValuePair.Key);
                else
                    throw new System.NotImplementedException("NOT SUPPORTED (deferred link)");
            }

            awaitingLinks.Clear();
        }

        #endregion
    }

    #endregion

    #region SerializedCollider2D

    /// <summary>
    /// Compact form of a 2D collider: a type code plus a flat float array whose layout depends on
    /// the type.
    /// </summary>
    [XmlRoot("Collider")]
    public class SerializedCollider2D
    {
        #region Public Variables

        /// <summary>
        /// 0 box, 1 circle, 2 polygon, 3 edge; -1 marks a null or unsupported collider, which
        /// AddToGameObject skips.
        /// </summary>
        [XmlAttribute("T")]
        public int type;
        /// <summary>
        /// Box: offset x, offset y, size x, size y. Circle: radius, offset x, offset y. Polygon and
        /// edge: x, y pairs, so a triangle gives 6 values.
        /// </summary>
        [XmlAttribute("D")]
        public float[] data = null;

        [XmlIgnore]
        public bool? isTrigger = null;
        /// <summary>
        /// Attribute form of isTrigger, written only when it has a value (see
        /// LevelDataClass.ZoomModeAttribute).
        /// </summary>
        [XmlAttribute("Trigger")]
        public bool IsTriggerAttribute { get { return isTrigger.GetValueOrDefault(); } set { isTrigger = value; } }
        /// <summary>
        /// Empty setter: reading the attribute already sets isTrigger through IsTriggerAttribute.
        /// </summary>
        [XmlIgnore]
        public bool IsTriggerAttributeSpecified { get { return isTrigger.HasValue; } set { } }

        #endregion

        #region Constructor

        public SerializedCollider2D() { }

        public SerializedCollider2D(Collider2D collider)
        {
            Serialize(collider);
        }

        #endregion

        #region Public Serialization Methods

        /// <summary>
        /// Fills type and data from a Unity collider; an unsupported type is logged and leaves data
        /// unset.
        /// </summary>
        public void Serialize(Collider2D collider)
        {
            if (collider == null)
            {
                type = -1;
                return;
            }

            if (collider is BoxCollider2D)
            {
                type = 0;
                data = new float[4];
                // Box data is the local offset and size, applied the same way on load.
                data[0] = ((BoxCollider2D)collider).offset.x;
                data[1] = ((BoxCollider2D)collider).offset.y;
                data[2] = ((BoxCollider2D)collider).size.x;
                data[3] = ((BoxCollider2D)collider).size.y;
            }
            else if (collider is CircleCollider2D)
            {
                type = 1;
                data = new float[3];
                data[0] = ((CircleCollider2D)collider).radius;
                data[1] = ((CircleCollider2D)collider).offset.x;
                data[2] = ((CircleCollider2D)collider).offset.y;
            }
            else if (collider is PolygonCollider2D)
            {
                // Only the points property is stored, so a polygon collider's shape is kept as one
                // point list.
                type = 2;
                data = new float[((PolygonCollider2D)collider).points.Length * 2];
                for (int i = 0; i < ((PolygonCollider2D)collider).points.Length; i++)
                {
                    data[i * 2] = ((PolygonCollider2D)collider).points[i].x;
                    data[i * 2 + 1] = ((PolygonCollider2D)collider).points[i].y;
                }
            }
            else if (collider is EdgeCollider2D)
            {
                type = 3;
                data = new float[((EdgeCollider2D)collider).points.Length * 2];
                for (int i = 0; i < ((EdgeCollider2D)collider).points.Length; i++)
                {
                    data[i * 2] = ((EdgeCollider2D)collider).points[i].x;
                    data[i * 2 + 1] = ((EdgeCollider2D)collider).points[i].y;
                }
            }
            else
            {
                Debug.LogError("Unsupported collider!");
                type = -1;
            }

            // isTrigger is set only to true, so non-trigger colliders omit the attribute entirely.
            if (collider != null && collider.isTrigger)
                isTrigger = true;
        }

        /// <summary>
        /// Adds a new collider of the stored type to obj and rebuilds its shape from data; returns
        /// null for -1 or an unknown code.
        /// </summary>
        public Collider2D AddToGameObject(GameObject obj)
        {
            if (type == 0)
            {
                BoxCollider2D newCollider = obj.AddComponent<BoxCollider2D>();
                newCollider.offset = new Vector2(this.data[0], this.data[1]);
                newCollider.size = new Vector2(this.data[2], this.data[3]);
                // Serialize only ever writes true here, so the presence of a value is taken as a
                // trigger.
                if (isTrigger.HasValue)
                    newCollider.isTrigger = true;
                return newCollider;
            }
            else if (type == 1)
            {
                CircleCollider2D newCollider = obj.AddComponent<CircleCollider2D>();
                newCollider.radius = this.data[0];
                newCollider.offset = new Vector2(this.data[1], this.data[2]);
                if (isTrigger.HasValue)
                    newCollider.isTrigger = true;
                return newCollider;
            }
            else if (type == 2)
            {
                PolygonCollider2D newCollider = obj.AddComponent<PolygonCollider2D>();
                // Point count is half the data length; for example 6 values give 3 points.
                Vector2[] points = new Vector2[this.data.Length / 2];
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = new Vector2(data[i * 2], data[i * 2 + 1]);
                }
                newCollider.points = points;
                if (isTrigger.HasValue)
                    newCollider.isTrigger = true;
                return newCollider;
            }
            else if (type == 3)
            {
                EdgeCollider2D newCollider = obj.AddComponent<EdgeCollider2D>();
                Vector2[] points = new Vector2[this.data.Length / 2];
                for (int i = 0; i < points.Length; i++)
                {
                    points[i] = new Vector2(data[i * 2], data[i * 2 + 1]);
                }
                newCollider.points = points;
                if (isTrigger.HasValue)
                    newCollider.isTrigger = true;
                return newCollider;
            }

            return null;
        }

        #endregion
    }

    #endregion

    #region PathNames

    /// <summary>
    /// Resource folder names and path helpers; the constants use backslash separators, which
    /// callers may convert with UniformSlashes.
    /// </summary>
    public static class PathNames
    {
        public const string GRAPHICS_FOLDER = "Graphics";
        public const string PREFABS_FOLDER = "Prefabs";

        public const string BACKGROUND_FOLDER = "Graphics\\Level_Backgrounds";
        public const string OBJECTS_SPRITE_FOLDER = "Graphics\\Level_Objects";
        public const string OBJECTS_PREFABS_FOLDER = "Prefabs\\Level_Objects";
        public const string VEHICLES_PREFABS_FOLDER = "Prefabs\\Vehicles";
        public const string CRITTERS_PREFABS_FOLDER = "Prefabs\\Critters";
        public const string SPAWNERS_PREFABS_FOLDER = "Prefabs\\Spawners";
        public const string GAMELOGIC_PREFABS_FOLDER = "Prefabs\\Game Logic";
        public const string PICKABLES_PREFABS_FOLDER = "Prefabs\\Pickables";

        public const string SCENESCRIPT_PREFABS_FOLDER = "Prefabs\\Game Logic\\SceneScripts";

        public const string LIGHTSYSTEM_PREFABS_FOLDER = "Prefabs\\Light_System";

        public const string LEVELDATA_XML_FOLDER = "Serialized\\LevelData";

        public readonly static string RESOURCES_FOLDER = "Assets\\Resources";

        /// <summary>
        /// Built at class initialisation from Application.dataPath, so it points into the project's
        /// Resources folder.
        /// </summary>
        public readonly static string OUTPUT_LEVELDATA = Application.dataPath + "\\Resources" + "\\" + LEVELDATA_XML_FOLDER;
        public readonly static string OUTPUT_LEVELSCRIPTS = Application.dataPath + "\\Resources\\" + LEVELDATA_XML_FOLDER + "\\Scripts";

        public readonly static string DEFAULT_CHARACTER_PREFAB = "Assets\\Res\\Prefabs\\Characters\\Character.prefab";

        /// <summary>
        /// Joins the parts with backslashes, collapses doubled backslashes and turns forward
        /// slashes into backslashes; for example "Prefabs\\" and "Vehicles" give
        /// "Prefabs\Vehicles".
        /// </summary>
        public static string CombinePaths(params string[] paths)
        {
            string combinedPath = string.Empty;
            for (int pathIndex = 0; pathIndex < paths.Length; pathIndex++)
            {
                combinedPath += paths[pathIndex];
                if (pathIndex < paths.Length - 1)
                    combinedPath += "\\";
            }

            combinedPath = combinedPath.Replace("\\\\", "\\");
            return UniformSlashes(combinedPath, '\\');
        }

        public static string UniformSlashes(string inputPath, char defaultSlash = '\\')
        {
            if (defaultSlash == '\\')
                return inputPath.Replace("/", "\\");
            if (defaultSlash == '/')
                return inputPath.Replace("\\", "/");

            // Any separator other than the two supported ones falls back to backslashes.
            return inputPath.Replace("/", "\\");
        }

        /// <summary>
        /// Rebuilds the path as its directory, a backslash when addSlash is set, then the file name
        /// without extension; null or empty input is returned unchanged.
        /// </summary>
        public static string RemoveFileExtension(string inputPath, bool addSlash = true)
        {
            if (string.IsNullOrEmpty(inputPath))
                return inputPath;
            return Path.GetDirectoryName(inputPath) + (addSlash ? "\\" : string.Empty) + Path.GetFileNameWithoutExtension(inputPath);
        }

        /// <summary>
        /// Only logs an error and returns an empty string.
        /// </summary>
        public static string GetAssetPath(UnityEngine.Object asset)
        {
            Debug.LogError("Editor only!");
            return string.Empty;
        }

        /// <summary>
        /// Returns a folder name for the user, not a full path: the name as given if it forms a
        /// valid path under persistentDataPath, otherwise with invalid file-name characters
        /// replaced by underscores, otherwise "default".
        /// </summary>
        public static string GetSafeUserPathDirectory(string username)
        {
            string safeFolderName = username;

            try
            {
                System.IO.Path.GetFullPath(Application.persistentDataPath + "/" + safeFolderName);
            }
            catch (Exception)
            {
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    safeFolderName = safeFolderName.Replace(c, '_');
                }
            }

            // Second check after sanitising; if the path is still rejected, a fixed name is used
            // instead.
            try
            {
                System.IO.Path.GetFullPath(Application.persistentDataPath + "/" + safeFolderName);
            }
            catch (Exception)
            {
                safeFolderName = "default";
            }

            return safeFolderName;
        }
    }

    #endregion

    #region SerializationLogger

    public static class SerializationLogger
    {
        private const string PREFIX = "[SERIALIZATION]";

        public static void LogWarning(GameObject callingObject, string message)
        {
            // Messages read "[SERIALIZATION] (object name) message", so callingObject must not be
            // null.
            Debug.LogWarning(string.Format("{0} ({1}) {2}", PREFIX, callingObject.name, message));
        }

        public static void LogError(GameObject callingObject, string message)
        {
            Debug.LogError(string.Format("{0} ({1}) {2}", PREFIX, callingObject.name, message));
        }
    }

    #endregion

    #region ObjectShadows Serialization

    /// <summary>
    /// Extra effect data for a light source: blink and intensity animation curves, plus ID links to
    /// an anchor object and a masking object.
    /// </summary>
    [XmlRoot("LightFX")]
    public class SerializedLightSource_FX : SerializedMapObject<LightSource_FX>
    {
        #region Public Variables

        [XmlArray("Keys"), XmlArrayItem("key")]
        public Keyframe[] blinkFrames;

        [XmlArray("IntensityKeys"), XmlArrayItem("intensitykey")]
        public Keyframe[] intensityFrames;

        /// <summary>
        /// ID of the anchor object; 0 when the light has no anchor.
        /// </summary>
        [XmlElement("Anchor")]
        public int anchoredObjectID = 0;

        /// <summary>
        /// Nullable alignment modes are written only when the light had an anchor.
        /// </summary>
        [XmlElement("Align_X")]
        public LightSource_FX.AnchorMode? xAlignMode = null;

        [XmlElement("Align_Y")]
        public LightSource_FX.AnchorMode? yAlignMode = null;

        [XmlElement("Mask")]
        public int maskingObjectID = 0;

        #endregion


        #region Constructor

        public SerializedLightSource_FX() : base()
        {
        }

        public SerializedLightSource_FX(LightSource_FX fx)
            : base()
        {
            Serialize(fx);
        }

        #endregion


        #region Public Serialization Methods

        /// <summary>
        /// Copies curve keys and captures the IDs of referenced objects; the referenced objects
        /// themselves are resolved later through ObjectDictionary.
        /// </summary>
        public void Serialize(LightSource_FX fx)
        {
            if (fx.BlinkCurve.keys != null)
            {
                this.blinkFrames = fx.BlinkCurve.keys;
            }

            if (fx.IntensityCurve.keys != null)
            {
                this.intensityFrames = fx.IntensityCurve.keys;
            }

            if (fx.anchoredObject != null)
            {
                this.anchoredObjectID = fx.anchoredObject.GetInstanceID();
                this.xAlignMode = fx.xAnchor;
                this.yAlignMode = fx.yAnchor;
            }

            if (fx.maskingObject != null)
            {
                // Requires the masking object to carry a MapObject component, whose ID is stored.
                this.maskingObjectID = fx.maskingObject.GetComponent<MapObject>().GetInstanceID();
            }
        }

        /// <summary>
        /// Reuses or adds a LightSource_FX on the source's GameObject, rebuilds both curves, links
        /// referenced objects, then applies the stored alignment.
        /// </summary>
        public LightSource_FX AddToSource(LightSource source)
        {
            LightSource_FX fx = source.gameObject.GetComponent<LightSource_FX>();
            if (fx == null)
                fx = source.gameObject.AddComponent<LightSource_FX>();

            fx.BlinkCurve = new AnimationCurve(blinkFrames);
            // PingPong on both ends makes each curve play back and forth indefinitely outside its
            // key range.
            fx.BlinkCurve.postWrapMode = WrapMode.PingPong;
            fx.BlinkCurve.preWrapMode = WrapMode.PingPong;

            fx.IntensityCurve = new AnimationCurve(intensityFrames);
            fx.IntensityCurve.postWrapMode = WrapMode.PingPong;
            fx.IntensityCurve.preWrapMode = WrapMode.PingPong;

            // Linking runs before alignment is applied; missing targets are queued and filled in
            // by LinkWaitingObjects.
            DeferredDeserialization(fx);
            if (xAlignMode.HasValue)
                fx.xAnchor = xAlignMode.Value;
            if (yAlignMode.HasValue)
                fx.yAnchor = yAlignMode.Value;

            return fx;
        }

        /// <summary>
        /// Called directly from AddToSource and again from LinkWaitingObjects, so it must be safe
        /// to run twice on the same instance.
        /// </summary>
        public override void DeferredDeserialization(LightSource_FX deserializedInstance)
        {
            base.DeferredDeserialization(deserializedInstance);
            // Assigns the anchor on every call, so an unresolved ID sets it to null until the
            // deferred pass.
            deserializedInstance.anchoredObject = ObjectDictionary.LinkObject(this, deserializedInstance, anchoredObjectID);

            // The mask is only assigned when its object is found; the MapObjectDisappearingPart
            // component is taken from that object.
            MapObject mapObj = ObjectDictionary.LinkObject(this, deserializedInstance, maskingObjectID);
            if (mapObj != null)
                deserializedInstance.maskingObject = mapObj.GetComponent<MapObjectDisappearingPart>();
        }

        #endregion
    }

    #endregion
}
