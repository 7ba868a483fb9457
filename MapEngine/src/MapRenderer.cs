/*
 * Drives the map view. It fits an orthographic map camera and its mask, dynamic-light and bullet
 * companions to a 16:9 frame, eases the camera toward a target kept inside the room bounds, and
 * builds levels from serialized data. Loading runs as a coroutine: it waits for the background
 * sprite, resets the bound collider and its four border edges, rebuilds the Objects,
 * StaticColliders, Areas, LightSources and Props roots, wires patrol paths into character
 * spawners, then renders a static light map through a tagged auxiliary camera into a cached render
 * texture shared by several materials. Awake must fill the material table before Start, which
 * needs the MaskableObject entry. The camera target posTarget is shared by Update, SetTarget,
 * SnapToPosition and MoveCamera.
 */
using UnityEngine;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

using MapEngine.Serialization;

public class MapRenderer : MonoBehaviour
{
	/// <summary>
	/// Reference frame of 640x360 pixels; the height is used by ChangeCameraZoom to count UI scale
	/// steps, and the width matches the literal 640 in the orthographic size formulas.
	/// </summary>
	public const int REFERENCE_RESOLUTION_W = 640;
	public const int REFERENCE_RESOLUTION_H = 360;
	/// <summary>
	/// Pixels per world unit for the reference width: 640 / 64 gives 10 units across, which at 16:9
	/// is 5.625 units tall, an orthographic size of 2.8125 at native zoom.
	/// </summary>
	private const float REFERENCE_PPU = 64.0f;

	public const float DEFAULT_LERP_SPEED_MULTIPLIER_NORMAL = 1.0f;
	public const float DEFAULT_LERP_SPEED_MULTIPLIER_OUTOFBOUNDSRETURN = 6.0f;

	/// <summary>
	/// Half depth of the map camera's clip volume; Awake sets near to -5 and far to 5 around a
	/// camera placed at z = 0.
	/// </summary>
	private const float CAMERA_VOLUME = 5.0f;

    public UnityEngine.Camera MapCamera;
	public UnityEngine.Camera MaskCamera;
	public UnityEngine.Camera DynamicLightCamera;
	public UnityEngine.Camera BulletsCamera;

	public enum ZoomMode
	{
		Native,
		X2,
		X4,
		Half
	}
	/// <summary>
	/// Read by SetScreenResolution and overwritten by ChangeCameraZoom(ZoomMode); Native is a
	/// factor of 1, X2 of 2, X4 of 4 and Half of 0.5, and the factor divides the visible area's
	/// size.
	/// </summary>
	public ZoomMode zoomMode;
	/// <summary>
	/// World-space height of the background sprite's renderer bounds; Height_2 is half of it.
	/// </summary>
	public float Height { get{ return backgroundImage.bounds.size.y; } }
	public float Height_2 { get{ return backgroundImage.bounds.extents.y; } }

	public SpriteRenderer backgroundImage;
    /// <summary>
    /// Room limits for camera clamping; LoadBackground_ and the ChangeBorderBounds methods resize
    /// it, and CreateBorderBounds lays out its edge children around it.
    /// </summary>
    public BoxCollider2D backgroundBounds;

	public SpriteRenderer foregroundImage;

	/// <summary>
	/// Parent of map objects, spawners, power-ups, vehicles, covers and generic prefabs; destroyed
	/// and recreated on every load, with the player and sidekick carried over into the new root.
	/// </summary>
	public GameObject objectsRoot = null;
	public GameObject propsRoot = null;
    public GameObject staticCollidersRoot = null;
    public GameObject areasRoot = null;
	public GameObject lightSourcesRoot = null;

    public Dictionary<string,List<Rect>> TaggedAreas { get; set; } //For warpers to find respawn points
	private Dictionary<string, LevelDataClass.PatrolPathData> patrolCache; //Patrol path data will be stored here and applied when the related waypoints are instantiated

    public delegate void OnCameraMove_(Vector2 offset, Vector2 finalPos);
    public event OnCameraMove_ OnCameraMove;

	/// <summary>
	/// Base easing rate; Update multiplies it by deltaTime and the current multiplier to get the
	/// fraction of the remaining distance covered each frame.
	/// </summary>
	public float LerpSpeed = 1.0f;
	/// <summary>
	/// Switched by Update between the Normal and OutOfBoundsReturn values, depending on whether the
	/// camera had to be pulled back into the room.
	/// </summary>
	private float LerpSpeed_Multiplier = 1.0f; // applied to LerpSpeed (its base value)
	public float LerpSpeed_Multiplier_Normal { get; set; } // when player is inside the camera, which is the normal way
	public float LerpSpeed_Multiplier_OutOfBoundsReturn { get; set; } // when player is outside the camera era, and should return faster

	public bool DisableCameraBoundCheck { get; set; } // sets posTarget only if it's inside the map bounds

    /// <summary>
    /// Position the camera eases toward; SetTarget keeps its z equal to the camera's own z, and
    /// Update rewrites it when the view leaves the room.
    /// </summary>
    private Vector3 posTarget;
	/// <summary>
	/// When set, Update copies the camera's current x (lockY: y) into posTarget each frame it runs,
	/// so that axis stays still.
	/// </summary>
	public bool lockX;
	public bool lockY;

	/// <summary>
	/// Render textures cached per special map type; InitializeAuxCamera creates one on first use,
	/// and RefreshGraphicPipelineParameters releases and clears them all on each load.
	/// </summary>
	private Dictionary<MaterialDictionaryType, RenderTexture> specialTexturesRT = new Dictionary<MaterialDictionaryType, RenderTexture>();
	private Dictionary<MaterialDictionaryType, Material> specialTexturesMaterials = new Dictionary<MaterialDictionaryType, Material>(); // material references for shader parameter settings, shared between objects that will be grouped to one or multiple scenes
	/// <summary>
	/// Extra ImagePostProcess components added to the map camera, here only for rain; null when
	/// none exist.
	/// </summary>
	private List<ImagePostProcess> chainedFilters; // store post-process scripts here so we can switch them on/off selectively

	public enum LightMode
	{
		Mixed,
		Static,
		Dynamic
	}
	public LightMode lightMode;
	public ObjectShadowCaster shadowCasterPrefab; //reference to the shadow caster prefab for instantiation

	public enum MaterialDictionaryType
	{
		StaticLightMap,
		PostProcessFilter,
		DepthMap,
		Objects,
		MaskableObject
	}

	[System.Serializable]
	public struct NamedImage
	{
		public MaterialDictionaryType name;
		public Material mat; 
	}
    
	/// <summary>
	/// Inspector list copied into specialTexturesMaterials in Awake; each name may appear only
	/// once, since Dictionary.Add throws on a repeated key.
	/// </summary>
	public NamedImage[] MaterialsDictionary;

    public enum PlayMode{ Live, Scripted }
    public PlayMode CurrentMode { get; set; }

	public event System.Action<LevelDataClass> OnMapLoadBegin;
	public event System.Action<LevelDataClass,bool> OnMapLoadFinish;
	public event System.Action OnInitComplete;

	public event System.Action<Bounds> OnBoundsChange;

	private void Awake()
	{
		// Builds the lookup later read by Start, CreateSpecialMap,
		// RefreshGraphicPipelineParameters and OnDestroy.
		for (int i = 0; i < this.MaterialsDictionary.Length; i++)
		{
			this.specialTexturesMaterials.Add(this.MaterialsDictionary[i].name, this.MaterialsDictionary[i].mat);
		}

		if(this.MapCamera != null)
		{
			// A symmetric clip range around z = 0 draws anything between z -5 and 5; the camera is
			// then moved to z = 0 so the range stays centred on the map plane.
			this.MapCamera.farClipPlane = MapRenderer.CAMERA_VOLUME;
			this.MapCamera.nearClipPlane = -MapRenderer.CAMERA_VOLUME;

			this.MapCamera.transform.position = new Vector3(this.MapCamera.transform.position.x, this.MapCamera.transform.position.y, 0);
		}
		else
		{
			Debug.LogError("MapRenderer Camera is Null!");
		}

		// Out-of-bounds return eases six times faster than normal following.
		this.LerpSpeed_Multiplier_Normal = 1.0f;
		this.LerpSpeed_Multiplier_OutOfBoundsReturn = 6.0f;
		this.TaggedAreas = new Dictionary<string, List<Rect>>();
	}

    // Use this for initialization
    void Start()
	{
		// Must run first: it sets the viewport rect and orthographic size, which the bounds
		// warning and the pixelWidth and pixelHeight used for the render textures below depend on.
		this.SetScreenResolution();

        // Starting with the target equal to the position keeps Update idle until something sets a
        // new target.
        this.posTarget = this.MapCamera.transform.position;

        //Check if map bounds are smaller than the camera view
        if ((this.MapCamera.orthographicSize * 2.0f > this.backgroundBounds.size.y * 0.99f) ||
            (this.MapCamera.orthographicSize * 2.0f * this.MapCamera.aspect > this.backgroundBounds.size.x * 0.99f))
        {
            // Compares the full view height (2 x orthographic size) and width (height x aspect)
            // against 99% of the bound collider; a view that does not fit only logs this warning
            // and nothing is changed.
            Debug.LogWarning("Map renderer camera should be smaller than map map bounds!!!");
        }

		// Lays out the border edge colliders for the bounds as set in the scene, before any level
		// load resizes them.
		this.CreateBorderBounds();

		//Initialize mask camera
		if(this.MaskCamera.targetTexture != null)
		{
			// The existing texture is released before it is replaced, freeing its GPU memory.
			this.MaskCamera.targetTexture.Release();
		}

		// The mask texture matches the map camera's pixel size with a 16-bit depth buffer and is
		// handed to the MaskableObject material as _Mask; that entry must exist in
		// MaterialsDictionary, or the indexer throws.
		this.MaskCamera.targetTexture = new RenderTexture(this.MapCamera.pixelWidth, this.MapCamera.pixelHeight, 16, RenderTextureFormat.ARGB32);
		this.specialTexturesMaterials[MaterialDictionaryType.MaskableObject].SetTexture("_Mask", this.MaskCamera.targetTexture);

        //Initialize dynamic light camera
        if(this.DynamicLightCamera.targetTexture != null)
        {
            this.DynamicLightCamera.targetTexture.Release();
        }

        // The light texture is 1.5 times the map camera's pixel size on each side, matching the
        // 1.5 times orthographic size given to DynamicLightCamera, so world units per pixel stay
        // equal; a 1280x720 view gets a 1920x1080 texture.
        this.DynamicLightCamera.targetTexture = new RenderTexture((int)(this.MapCamera.pixelWidth * 1.5f), (int)(this.MapCamera.pixelHeight * 1.5f), 0);
        // The post-process material is reset before the light mask is attached; the same texture
        // also feeds the background material's _DynamicLightMap.
        this.MapCamera.GetComponent<ImagePostProcess>().ResetMaterial();
        this.MapCamera.GetComponent<ImagePostProcess>().SetDynamicLightMask(this.DynamicLightCamera.targetTexture);
        this.backgroundImage.material.SetTexture("_DynamicLightMap", this.DynamicLightCamera.targetTexture);

		// Subscribers run after all cameras and textures above exist, but before the render queue
		// change below.
		if (OnInitComplete != null)
			OnInitComplete();

		foreach (NamedImage ni in MaterialsDictionary) {
			if (ni.name == MaterialDictionaryType.Objects || ni.name == MaterialDictionaryType.MaskableObject) {
				// 3000 is Unity's Transparent queue, so objects using these two materials draw
				// after opaque geometry.
				ni.mat.renderQueue = 3000;
			}
		}
    }

	void Update()
    {
        // All easing and bound correction happens only while the camera is away from posTarget;
        // once they match, Update does nothing.
        if(this.MapCamera.transform.position != this.posTarget)
        {
			if(this.lockX)
			{
				this.posTarget.x = this.MapCamera.transform.position.x;
			}

			if(this.lockY)
			{
				this.posTarget.y = this.MapCamera.transform.position.y;
			}

			// Exponential easing: at 60 fps with LerpSpeed 1 and the out-of-bounds multiplier 6,
			// each frame covers about 10% of the remaining distance.
			this.MapCamera.transform.position = Vector3.Lerp(this.MapCamera.transform.position, this.posTarget, Time.deltaTime * this.LerpSpeed * this.LerpSpeed_Multiplier);

            //Proper reset
            if((this.MapCamera.transform.position - this.posTarget).sqrMagnitude < 0.000025f)
            {
                // Snaps once within 0.005 units (squared distance below 0.000025), so the test
                // above turns false and easing stops instead of creeping on.
                this.MapCamera.transform.position = this.posTarget;
            }

			// The view rectangle is measured after this frame's move, so the correction below is
			// based on where the camera now is.
			Rect camBounds = GraphicsHelper.GetBoundsRect(GraphicsHelper.OrthographicBounds(this.MapCamera));
			Rect roomBounds = GraphicsHelper.GetBoundsRect(this.backgroundBounds.bounds);

            //If player is walking, the camera moves slightly ahead of the player in order to see what's in front of him
			if(PlayerSidekickSpawner.CurrentSidekick != null && PlayerSidekickSpawner.CurrentSidekick.CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer)
			{
				Vector3 footPos = PlayerSidekickSpawner.CurrentSidekick.CharacterInput.FootPosition;
				float footRad = PlayerSidekickSpawner.CurrentSidekick.CharacterInput.FootRadius;

				// Shrinks the allowed area to a box around the player's foot: the view may reach
				// at most one view size minus the foot radius past the foot on each side, which
				// keeps the foot circle inside the view, and never past the room. With foot x 3,
				// view width 10 and radius 0.5, the upper limit is 12.5, cut to the room's xMax if
				// that is smaller.
				roomBounds.max = new Vector2(
					Mathf.Min(footPos.x + camBounds.size.x - footRad, roomBounds.max.x),
					Mathf.Min(footPos.y + camBounds.size.y - footRad, roomBounds.max.y)
				);
				roomBounds.min = new Vector2(
					Mathf.Max(footPos.x - camBounds.size.x + footRad, roomBounds.min.x),
					Mathf.Max(footPos.y - camBounds.size.y + footRad, roomBounds.min.y)
				);
			}

			// With the check disabled, the target is left as set and the normal easing rate is
			// used.
			if (!this.DisableCameraBoundCheck)
			{
				if (camBounds.xMin < roomBounds.xMin ||
				    camBounds.xMax > roomBounds.xMax ||
				    camBounds.yMin < roomBounds.yMin ||
				    camBounds.yMax > roomBounds.yMax) 
				{
					// Signed overshoot per axis: positive past the max side, negative past the min
					// side, zero if inside, with the min side tested first. Subtracting it from
					// the position gives a target that just fits: a view xMax of 11 against a room
					// xMax of 10 gives diff.x 1 and a target one unit left.
					Vector3 diff = new Vector3(
						camBounds.xMin < roomBounds.xMin ? camBounds.xMin - roomBounds.xMin : camBounds.xMax > roomBounds.xMax ? camBounds.xMax - roomBounds.xMax : 0.0f,
						camBounds.yMin < roomBounds.yMin ? camBounds.yMin - roomBounds.yMin : camBounds.yMax > roomBounds.yMax ? camBounds.yMax - roomBounds.yMax : 0.0f,
						0.0f
					);

					this.posTarget = this.MapCamera.transform.position - diff;

					// Only an overshoot of 0.1 units or more (squared 0.01) switches to the faster
					// return rate; a smaller one keeps whatever multiplier is current.
					if (diff.sqrMagnitude >= 0.01f)
						this.LerpSpeed_Multiplier = this.LerpSpeed_Multiplier_OutOfBoundsReturn;
				} 
				else
					this.LerpSpeed_Multiplier = this.LerpSpeed_Multiplier_Normal;
			}
			else
				this.LerpSpeed_Multiplier = this.LerpSpeed_Multiplier_Normal;
        }
    }

	/// <summary>
	/// Adds the offset to the target, except on an axis where the shifted view would leave the
	/// room. On such an axis the target is set so the view touches that room edge, and the offset
	/// for that axis is zeroed. OnCameraMove receives the remaining offset and the camera's current
	/// position, not the new target.
	/// </summary>
	[System.Obsolete("Unsafe/Not tested use SetTarget instead")]
	public void MoveCamera(Vector2 offset)
	{
		Rect camBounds = GraphicsHelper.GetBoundsRect(GraphicsHelper.OrthographicBounds(this.MapCamera));
		camBounds.center += offset;

		Rect roomBounds = GraphicsHelper.GetBoundsRect(this.backgroundBounds.bounds);

		if (camBounds.xMin < roomBounds.xMin || camBounds.xMax > roomBounds.xMax)
		{
			if (camBounds.xMin < roomBounds.xMin)
			{
				// Centre that puts the view's left edge on the room's left edge: room xMin 0 and
				// view width 10 give x 5.
				this.posTarget.x = roomBounds.xMin + camBounds.width * 0.5f;
			}
			else // (camBounds.xMax > roomBounds.xMax)
			{
				this.posTarget.x = roomBounds.xMax - camBounds.width * 0.5f;
			}
			offset.x = 0.0f;
		}

		if (camBounds.yMin < roomBounds.yMin || camBounds.yMax > roomBounds.yMax)
		{
			if (camBounds.yMin < roomBounds.yMin)
			{
				this.posTarget.y = roomBounds.yMin + camBounds.height * 0.5f;
			}
			else // (camBounds.yMax > roomBounds.yMax)
			{
				this.posTarget.y = roomBounds.yMax - camBounds.height * 0.5f;
			}
			offset.y = 0.0f;
		}

		// Clamped axes had their offset zeroed above, so their absolute value stays and only the
		// axes that stayed inside move by the offset.
		this.posTarget += new Vector3(offset.x, offset.y, 0.0f);

		if (this.OnCameraMove != null)
            this.OnCameraMove(offset, this.MapCamera.transform.position);
	}

    /// <summary>
    /// Sets posTarget and, unless bound checking is off, pulls it back inside the room (narrowed
    /// around the player's foot as in Update) in two passes. The first pass checks the current
    /// view, and only on axes moving toward an edge it already crosses. The second checks a view
    /// centred on the requested target. Update does the actual easing.
    /// </summary>
    public void SetTarget(Vector2 target)
    {
        // Keeps the camera's z, so the target never moves the camera off its clip range.
        this.posTarget = new Vector3(target.x, target.y, this.MapCamera.transform.position.z);

        if (!this.DisableCameraBoundCheck)
        {
			Rect camBounds = GraphicsHelper.GetBoundsRect(GraphicsHelper.OrthographicBounds(this.MapCamera));
			Rect roomBounds = GraphicsHelper.GetBoundsRect(this.backgroundBounds.bounds);

			//This bit is neccesary so camera doesn't cross the threashold even for an instant
			//We need to crop the bounds using the old camera position if it's usable
			if(PlayerSidekickSpawner.CurrentSidekick != null && PlayerSidekickSpawner.CurrentSidekick.CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer)
			{
				Vector3 footPos = PlayerSidekickSpawner.CurrentSidekick.CharacterInput.FootPosition;
				float footRad = PlayerSidekickSpawner.CurrentSidekick.CharacterInput.FootRadius;

				roomBounds.max = new Vector2(
					Mathf.Min(footPos.x + camBounds.size.x - footRad, roomBounds.max.x),
					Mathf.Min(footPos.y + camBounds.size.y - footRad, roomBounds.max.y)
				);
				roomBounds.min = new Vector2(
					Mathf.Max(footPos.x - camBounds.size.x + footRad, roomBounds.min.x),
					Mathf.Max(footPos.y - camBounds.size.y + footRad, roomBounds.min.y)
				);
			}

			//Check sides
			if (target.x > this.MapCamera.transform.position.x && camBounds.xMax > roomBounds.xMax)
            {
                // Moving right while the current view already crosses the right limit sets the
                // target to the centre that puts the view's right edge on that limit; the other
                // three cases mirror this.
                this.posTarget.x = roomBounds.xMax - camBounds.size.x * 0.5f;
            }
			else if(target.x < this.MapCamera.transform.position.x && camBounds.xMin < roomBounds.xMin)
			{
				this.posTarget.x = roomBounds.xMin + camBounds.size.x * 0.5f;
			}

			if (target.y > this.MapCamera.transform.position.y && camBounds.yMax > roomBounds.yMax)
			{
				this.posTarget.y = roomBounds.yMax - camBounds.size.y * 0.5f;
			}
			else if(target.y < this.MapCamera.transform.position.y && camBounds.yMin < roomBounds.yMin)
			{ 
				this.posTarget.y = roomBounds.yMin + camBounds.size.y * 0.5f;
			}
				
			//Extra check

			camBounds.center = target;

			// From here camBounds is the view as it would sit at the requested target, with the
			// same size. Axes whose target equals the current camera position are not corrected
			// again. Example: room x from -10 to 10, view width 8 and target x 8 give a view from
			// 4 to 12, so the target x becomes 10 - 4 = 6.
			if(this.posTarget.x != this.MapCamera.transform.position.x)
			{
				if(camBounds.xMin < roomBounds.xMin || camBounds.xMax > roomBounds.xMax)
				{
					if(camBounds.xMin < roomBounds.xMin)
					{ 
						this.posTarget.x = roomBounds.xMin + camBounds.width * 0.5f;
					}
					else
					{
						this.posTarget.x = roomBounds.xMax - camBounds.width * 0.5f;
					}
				}
			}

			if(this.posTarget.y != this.MapCamera.transform.position.y)
			{
				if(camBounds.yMin < roomBounds.yMin || camBounds.yMax > roomBounds.yMax)
				{
					if(camBounds.yMin <= roomBounds.yMin) //<= so this is not evaluated when the target is the minimum bounds (which is already assigned a height extent)
					{
						this.posTarget.y = roomBounds.yMin + camBounds.height * 0.5f;
					}
					else
					{
						this.posTarget.y = roomBounds.yMax - camBounds.height * 0.5f;
					}
				}
			}
        }
    }

    /// <summary>
    /// Clamps the target through SetTarget, then places the camera on it at once instead of easing.
    /// The locks are stored after the move, so they only affect later Update calls.
    /// </summary>
    public void SnapToPosition(Vector2 target, bool lockX = false, bool lockY = false)
    {
        //Instant snap to position
        this.SetTarget(target);
        this.MapCamera.transform.position = this.posTarget;

        this.lockX = lockX;
        this.lockY = lockY;

        this.Update();
    }

	/// <summary>
	/// Forces a 16:9 viewport by letterboxing or pillarboxing MapCamera, then sets the orthographic
	/// size so the reference 640-pixel width covers the same world area at every resolution.
	/// </summary>
	public void SetScreenResolution()
	{
		float forcedAspectRatio = (float)1280/(float)720;
		int currentWidth = Screen.width;
		int currentHeight = Screen.height;
		// How much wider 16:9 is than the screen: 1 on a 16:9 screen, above 1 on narrower screens,
		// below 1 on wider ones.
		float forcedHorBoxRatio = forcedAspectRatio/((float)currentWidth/(float)currentHeight);
		
		// Tries a letterbox first: a band 1/ratio high, centred vertically. On 1280x1024 the ratio
		// is about 1.422, so the band is about 0.703 high and starts at about 0.148.
		this.MapCamera.rect = new Rect(0.0f,(1.0f - (1.0f/forcedHorBoxRatio))/2.0f, 1.0f, (1.0f/forcedHorBoxRatio));
		
		bool horBoxMode = false;
		
		// A height above 1 means the screen is wider than 16:9, so a centred pillarbox is used
		// instead: on 2560x1080 the ratio is 0.75, giving a viewport 0.75 wide starting at 0.125.
		if(this.MapCamera.rect.height > 1.0f)
		{
			horBoxMode = true;
			this.MapCamera.rect = new Rect((1.0f - forcedHorBoxRatio)/2.0f, 0.0f, forcedHorBoxRatio, 1.0f);
		}

		float extraModAux = 1.0F;
		switch(this.zoomMode)
		{
		case ZoomMode.Native:
			break;
		case ZoomMode.X2:
			extraModAux = 2.0F;
			break;
		case ZoomMode.X4:
			extraModAux = 4.0F;
			break;
		case ZoomMode.Half:
			extraModAux = 0.5F;
			break;
		default:
			break;
		}
		// Base half height: 640 / zoom / 64 / (16/9) x ratio x 0.5. Multiplying by the viewport
		// height (letterbox) or dividing by its width (pillarbox) cancels the ratio, so native
		// zoom gives 2.8125 on 1920x1080, 1280x1024 and 2560x1080 alike, and X2 halves it to
		// 1.40625.
		float ortSize = 640.0f/extraModAux/REFERENCE_PPU/forcedAspectRatio * forcedHorBoxRatio * 0.5f;
		if(!horBoxMode)
			ortSize *= this.MapCamera.rect.height;
		else
			ortSize /= this.MapCamera.rect.width;

		this.MapCamera.orthographicSize = ortSize;

		this.MaskCamera.orthographicSize = ortSize;
		this.BulletsCamera.orthographicSize = ortSize;

		// The light camera sees 1.5 times the area, matching the enlarged texture created in
		// Start.
		this.DynamicLightCamera.orthographicSize = ortSize * 1.5f;

		// Bullets draw into the same screen rectangle as the map.
		this.BulletsCamera.rect = MapCamera.rect;
	}

	/// <summary>
	/// Recomputes the orthographic size for a zoom level from the map camera's existing viewport
	/// rect, stores the level in zoomMode, and rescales the warnings and conversation UI.
	/// </summary>
	public void ChangeCameraZoom(MapRenderer.ZoomMode zoomLevel)
	{		
		float forcedAspectRatio = (float)1280/(float)720;
		int currentWidth = Screen.width;
		int currentHeight = Screen.height;
		float forcedHorBoxRatio = forcedAspectRatio/((float)currentWidth/(float)currentHeight);
		
		bool horBoxMode = false;
		// Same letterbox or pillarbox test as SetScreenResolution, but made on the ratio alone,
		// since the rect is not rebuilt here.
		if(1.0F/forcedHorBoxRatio > 1.0F)
			horBoxMode = true;

		float extraModAux = 1.0F;
		switch(zoomLevel)
		{
		case ZoomMode.Native:
			break;
		case ZoomMode.X2:
			extraModAux = 2.0F;
			break;
		case ZoomMode.X4:
			extraModAux = 4.0F;
			break;
		case ZoomMode.Half:
			extraModAux = 0.5F;
			break;
		default:
			break;
		}
		
		this.zoomMode = zoomLevel;
		float ortSize = 640.0f/extraModAux/REFERENCE_PPU/forcedAspectRatio * forcedHorBoxRatio * 0.5f;
		if(!horBoxMode)
			ortSize *= this.MapCamera.rect.height;
		else
			ortSize /= this.MapCamera.rect.width;

		this.ChangeCameraZoom(ortSize);

		// Integer scale for warnings; Half truncates 0.5 to 0, and the Max keeps it at 1.
		SingletonMonoBehaviour<GameUI>.instance.root_GameWarnings.Scale = Mathf.Max(1, (int)extraModAux);

		// there's a little bug in GameWarnings when it's a x2 pixel scaling that increase the
		// width/height ratio... I'm not 100% sure that this will work with different
		// multipliers, but I don't know a way to calculate this
		int rectScale = Mathf.Max((int)extraModAux, Mathf.FloorToInt(Screen.height/REFERENCE_RESOLUTION_H));
		// Conversations get the larger of the zoom factor and the number of whole 360-pixel steps
		// in the screen height (integer division): X2 on a 1080-pixel screen gives max(2, 3) = 3.
		SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ChangeScale(rectScale, (int)extraModAux);
	}

	/// <summary>
	/// Applies one orthographic size to all four cameras (1.5 times for the light camera) and
	/// passes the resulting view size to the post-process material as _CameraSize.
	/// </summary>
	public void ChangeCameraZoom(float cameraSize)
	{
        this.MapCamera.orthographicSize = cameraSize;
        this.MaskCamera.orthographicSize = cameraSize;
        this.BulletsCamera.orthographicSize = cameraSize;

        this.DynamicLightCamera.orthographicSize = cameraSize * 1.5f;

        this.MapCamera.GetComponent<ImagePostProcess>().material.SetVector("_CameraSize", GraphicsHelper.OrthographicBounds(this.MapCamera).size);
	}

	#region Shake Effect Methods
	/// <summary>
	/// The string-based coroutine form lets StopCoroutine by name end a running shake before a new
	/// one starts; that form takes a single argument, so both values travel packed in one float
	/// array.
	/// </summary>
	public void ShakeCamera(int pixels = 5, float speed = 3f)
	{
		this.StopCoroutine("ShakeCamera_");
		this.StartCoroutine("ShakeCamera_", (new float[]{pixels, speed}));
	}
	private IEnumerator ShakeCamera_(float[] parameters)
	{
		// Cast back to int, so any fractional part of the amount is dropped.
		float amount = (int)parameters[0];
		float speed = parameters[1];
		float shakeForce = 1f;
		float elapsedTime = 0.0f;

		while (shakeForce > 0.01f) 
		{
			// Moves along x by a sine wave scaled by the decaying force. The step is divided by
			// Globals.DEFAULT_PIXEL_TO_UNIT, truncated to an integer and multiplied back, so the
			// camera only moves in whole multiples of that value and smaller steps become zero.
			this.MapCamera.transform.Translate(Vector3.left * (int)(amount * Time.deltaTime * shakeForce * Mathf.Sin(elapsedTime * speed * 10) / Globals.Globals.DEFAULT_PIXEL_TO_UNIT) * Globals.Globals.DEFAULT_PIXEL_TO_UNIT);
			yield return null;
			// Force decays as e^(-t*speed), and the shake ends once it is below 1%. A speed of 0
			// keeps the force at 1 and the shake never ends.
			shakeForce = Mathf.Pow ((float)System.Math.E, -elapsedTime * speed);	
			elapsedTime += Time.deltaTime;
		}
	}
	#endregion

    #region Loading Methods
    /// <summary>
    /// Starts the loader coroutine; OnFinish is always called, with false when the background
    /// sprite could not be loaded.
    /// </summary>
    public void LoadBackground(string backgroundPath, string foregroundPath, System.Action<bool> OnFinish)
    {
		this.StartCoroutine(this.LoadBackground_(backgroundPath, foregroundPath, OnFinish));
    }

    private IEnumerator LoadBackground_(string backgroundPath, string foregroundPath, System.Action<bool> OnFinish)
    {
        bool success = false;

        Debug.LogFormat("Starting background loading... ({0})", backgroundPath);

        ResourceRequest r1 = null, r2 = null;
        // In play mode both sprites load asynchronously and are awaited in turn; yielding on a
        // null request just waits one frame. Outside play mode no request is made, and the sprites
        // load synchronously below.
        if (Application.isPlaying)
        {
	        r1 = Resources.LoadAsync(backgroundPath, typeof(Sprite));
	        if (!string.IsNullOrEmpty(foregroundPath))
	            r2 = Resources.LoadAsync(foregroundPath, typeof(Sprite));

	        yield return r1;
	        yield return r2;
	    }

        // Outside play mode this block is always entered and loads by path; in play mode it needs
        // an asset from the request.
        if ((r1 != null && r1.asset != null) || !Application.isPlaying)
        {
            Sprite bgSprite = null;
            if (r1 != null)
            	bgSprite = r1.asset as Sprite;
            else
            	bgSprite = Resources.Load<Sprite>(backgroundPath);

            if (bgSprite != null)
            {
                this.backgroundImage.sprite = bgSprite;
                // The room bounds take the full sprite size with zero offset, discarding any
                // earlier ChangeBorderBounds adjustment, and the edge colliders are laid out again
                // to match.
                this.backgroundBounds.size = this.backgroundImage.sprite.bounds.size;
                this.backgroundBounds.offset = Vector2.zero;

                this.CreateBorderBounds();

                Debug.Log("Background loading finished!");
                success = true;
            }
        }

        // Cleared before loading, so a level without a foreground shows none from the previous
        // level.
        this.foregroundImage.sprite = null;

        if ((r2 != null && r2.asset != null) || !Application.isPlaying)
        {
            Sprite fgSprite = null;
            if (r2 != null)
            	fgSprite = r2.asset as Sprite;
            else if (!string.IsNullOrEmpty(foregroundPath))
            	fgSprite = Resources.Load<Sprite>(foregroundPath);

        	if (fgSprite != null)
        	{
                this.foregroundImage.sprite = fgSprite;
                Debug.Log("Foreground loading finished!");
        	}
        	else if (!string.IsNullOrEmpty(foregroundPath))
        	{
                // A foreground path that yields no sprite here makes the whole load count as
                // failed, even if the background succeeded.
                success = false;
            }
        }

        // Runs even without a foreground, so old tile copies are removed.
        this.SetupForeground();

        if (!success)
            Debug.Log("Background loading FAILED!");

        if (OnFinish != null)
            OnFinish(success);
    }

    #region Map Loading

    /// <summary>
    /// Loads the level XML and its companion light and props files, whose paths come from replacing
    /// ".xml": Levels/A.xml gives Levels/A_lightData.xml and Levels/A_propsData.xml. Replace
    /// changes every occurrence in the string. The object index is cleared first, and the returned
    /// Coroutine can be yielded on.
    /// </summary>
    public Coroutine BeginLoadRoutine(string xmlToLoad, bool enableWarpers, System.Action<bool, LevelDataClass> OnFinish)
    {
		ObjectDictionary.objectIndex.Clear();
        LevelDataClass levelData = LevelDataClass.Load(xmlToLoad);
        //Replace prototype path with actual path for light data
        string lightDataPath = xmlToLoad.Replace(".xml", "_lightData.xml");
        LightDataClass lightData = LightDataClass.Load(lightDataPath);
        
        string propsDataPath = xmlToLoad.Replace(".xml", "_propsData.xml");
        PropsDataClass propsData = PropsDataClass.Load(propsDataPath);
        
        return this.StartCoroutine(this.LoadRoutine_(levelData, lightData, propsData, enableWarpers, OnFinish));
    }

    /// <summary>
    /// Like the path overload, but the companion files are looked up in Resources under
    /// Serialized/LevelData as the asset's name plus _lightData or _propsData. A missing companion
    /// leaves its data null, which the load routine treats as having no lights or props.
    /// </summary>
    public Coroutine BeginLoadRoutine(TextAsset xmlAsset, bool enableWarpers = true, System.Action<bool, LevelDataClass> OnFinish = null)
    {
		ObjectDictionary.objectIndex.Clear();
        LevelDataClass levelData = LevelDataClass.Load(xmlAsset);
        //Replace prototype path with actual path for light data
        string lightDataPath = PathNames.UniformSlashes("Serialized\\LevelData\\" + xmlAsset.name + "_lightData", '/');
        string propsDataPath = PathNames.UniformSlashes("Serialized\\LevelData\\" + xmlAsset.name + "_propsData", '/');

        TextAsset lightTextAsset = Resources.Load<TextAsset>(lightDataPath);
        TextAsset propTextAsset = Resources.Load<TextAsset>(propsDataPath);

        LightDataClass lightData = null;
        PropsDataClass propsData = null;
        if(lightTextAsset != null)
        {
            lightData = LightDataClass.Load(lightTextAsset);            
        }
        if (propTextAsset != null)
        {
            propsData = PropsDataClass.Load(propTextAsset);
        }

        return this.StartCoroutine(this.LoadRoutine_(levelData, lightData, propsData, enableWarpers, OnFinish));
    }

	/// <summary>
	/// Rebuilds the scene from level data while the map camera culls every layer and the light
	/// camera is disabled, restoring both at the end whatever the outcome. globalSuccess turns
	/// false if levelData is null or the background fails, and in either case no root is rebuilt.
	/// </summary>
	private IEnumerator LoadRoutine_(LevelDataClass levelData,
                                     LightDataClass lightData,
                                     PropsDataClass propsData,
	                                 bool enableWarpers,
	                                 System.Action<bool, LevelDataClass> OnFinish)
	{
		bool globalSuccess = true;

        //Storing original culling mask to prevent shadow casters from lagging on loading
        int originalCameraCullingMask = MapCamera.cullingMask;
        int originalLightCameraCullingMask = DynamicLightCamera.cullingMask;
        //Removing culling mask
        DynamicLightCamera.cullingMask = 0;
        // One render with an empty culling mask draws no layers into the light texture before the
        // camera is disabled for the rest of the load; the original mask is restored right away,
        // so the camera draws normally once re-enabled.
        DynamicLightCamera.Render();
        DynamicLightCamera.cullingMask = originalLightCameraCullingMask;
        DynamicLightCamera.enabled = false;

		// When playing, a level's zoom (Native when it sets none) replaces a different current one.
		// A missing level (null) changes nothing and fails below.
		if (Application.isPlaying && levelData != null && ((levelData.zoomMode.HasValue && levelData.zoomMode != this.zoomMode) || (!levelData.zoomMode.HasValue && this.zoomMode != ZoomMode.Native)))
		{
			if (levelData.zoomMode.HasValue)
				this.ChangeCameraZoom (levelData.zoomMode.Value);
			else
				this.ChangeCameraZoom (ZoomMode.Native);
		}

		//Load map objects
		if (levelData != null)
		{
            // Hides every layer while objects are destroyed and created; restored from
            // originalCameraCullingMask at the end.
            MapCamera.cullingMask = 0;

			//Remove dynamic objects
			if (OnMapLoadBegin != null)
				OnMapLoadBegin(levelData);
			
			if (Application.isPlaying) //This is a bit expensive
			{
				if (Tutorial.instance != null)
					Tutorial.instance.pathArrowsPool.ClearAll();
				
				SpriteFX.ClearAll();
				
				//Removes rain filters if the new level has no rain
				if (chainedFilters != null) {
					// Walks backwards so RemoveAt does not shift entries still to be visited. A
					// rain filter is dropped, together with its saved sound, only when the new
					// level has no rain; otherwise it is kept and found again below.
					for (int i = chainedFilters.Count - 1; i >= 0; i--) {
						if (chainedFilters [i].filters.Length > 0 && chainedFilters [i].filters [0].filter == ImagePostProcess.FilterType.Rain && !levelData.effects_rain) {
							Destroy (chainedFilters [i]);
							chainedFilters.RemoveAt (i);
							AudioHelper.KillSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN);
						}
					}
					
					if (chainedFilters.Count == 0) {
						// Null marks that no extra filters exist; the rain setup below creates a
						// new list in that case.
						chainedFilters = null;
					}
				}
			}

			bool? success = null;

            //Create the background first, calculate map renderer values, and then instantiate things
			this.LoadBackground(levelData.backgroundPath, levelData.foregroundPath, s => success = s);
			while(!success.HasValue) { yield return null; }
			if(!success.Value) globalSuccess = false;
			else
			{
                //Load background collider
                if (levelData.mapBounds != null)
                {
                    GameObject prevBoundGo = this.backgroundBounds.gameObject;

                    if (!Application.isPlaying)
                        GameObject.DestroyImmediate(this.backgroundBounds);
                    else
                        Destroy(this.backgroundBounds);

                    // The serialized bounds replace the collider on the same GameObject, so the
                    // border edge children under it stay and are laid out again. Outside play mode
                    // DestroyImmediate is needed, since Unity does not allow Destroy in edit mode.
                    this.backgroundBounds = levelData.mapBounds.AddToGameObject(prevBoundGo) as BoxCollider2D;
                    this.CreateBorderBounds();
                }

				//Prepare tagged area list
				if (TaggedAreas != null)
					TaggedAreas.Clear ();
				else
					TaggedAreas = new Dictionary<string, List<Rect>> ();

                //MAP OBJECTS
                
                //Collect persitent objects
                List<GameObject> persistentObjects = new List<GameObject>();
                // In play mode the player and sidekick are moved under this renderer before the
                // old root is destroyed, so they survive and are re-parented under the new root
                // once all objects exist. Edit mode destroys the root without looking for them.
                if (!Application.isPlaying)
                    GameObject.DestroyImmediate(this.objectsRoot);
                else
                {
                    GameObject playerGO = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);
                    if (playerGO != null)
                    {
                        playerGO.gameObject.transform.SetParent(this.transform);
                        persistentObjects.Add(playerGO);
                    }
                    GameObject sidekickGO = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK);
                    if (sidekickGO != null)
                    {
                        sidekickGO.gameObject.transform.SetParent(this.transform);
                        persistentObjects.Add(sidekickGO);
                    }

                    Destroy(this.objectsRoot);
                }
                
                // Destroy is deferred to the end of the frame, so the old root still exists for
                // now; the new one gets a fresh GameObject named Objects.
                this.objectsRoot = new GameObject("Objects");
                this.objectsRoot.transform.parent = this.transform;

				bool prefabInstantiated = false;

                foreach (SerializedMapObject_MapObject mapObject in levelData.mapObjects)
                {
                    GameObject mapObj = mapObject.CreateMapObject(out prefabInstantiated);
                    mapObj.transform.parent = this.objectsRoot.transform;

                    if (Application.isPlaying) 
                    {
                    	if (levelData.isInterior)
                    	{
	                        //If is a wall, change tag to allow sidekick miniaturization
	                        MapObject mapObjectComponent = mapObj.GetComponent<MapObject>();
	                        // In interior levels, a solid area tagged as a wall is retagged as an
	                        // interior wall, matching the solid colliders below.
	                        if (mapObjectComponent != null && mapObjectComponent.solidArea != null && mapObjectComponent.solidArea.CompareTag(Globals.TagDictionary.WALL))
	                        {
	                            mapObjectComponent.solidArea.tag = Globals.TagDictionary.WALL_INTERIOR;
	                        }
	                    }
	                } 
                }

                foreach (SerializedMapObject_CharacterSpawner mapObject in levelData.spawners)
                {
                    GameObject mapObj = mapObject.CreateMapObject(out prefabInstantiated);
                    mapObj.transform.parent = this.objectsRoot.transform;

                    //Respawn the player in this loaded scene
                    if (mapObject.mode == SerializedMapObject_CharacterSpawner.SpawnMode.Instantiate && levelData.forceRespawnPosition)
                    {
                        // Each Instantiate-mode spawner in a level with forceRespawnPosition moves
                        // the player onto it, clears its input axis and velocity, and snaps the
                        // camera; with several such spawners the last one processed wins.
                        GameObject pl = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);
                        if (pl != null)
                        {
                            if (pl.GetComponent<CharacterInput>() != null)
                                pl.GetComponent<CharacterInput>().currentAxis = Vector2.zero;
                            if (pl.GetComponent<Rigidbody2D>() != null)
                                pl.GetComponent<Rigidbody2D>().velocity = Vector2.zero;

                            pl.transform.position = mapObj.transform.position;
                            this.SnapToPosition(pl.transform.position);
                        }
                    }
                }

				foreach (SerializedMapObject_PowerUp po in levelData.powerups)
				{
					GameObject go = po.CreateMapObject(out prefabInstantiated);
					go.transform.parent = this.objectsRoot.transform;
				}

				foreach (SerializedMapObject_VehicleSpawner vehicle in levelData.spawners_vehicles)
				{
					GameObject go = vehicle.CreateMapObject(out prefabInstantiated);
					go.transform.parent = this.objectsRoot.transform;
				}

                foreach (SerializedMapObject<CoverObject> coverObject in levelData.covers)
                {
                    GameObject cov = coverObject.CreateMapObject(out prefabInstantiated);
                    cov.transform.parent = this.objectsRoot.transform;
                }

				foreach (SerializedMapObject<Transform> genericPrefab in levelData.genericPrefabs)
				{
					GameObject go = genericPrefab.CreateMapObject(out prefabInstantiated);
					go.transform.parent = this.objectsRoot.transform;
				}

                //The loop ends, put back persitent objects
                foreach (GameObject obj in persistentObjects)
                    obj.transform.SetParent(this.objectsRoot.transform);

                //STATIC COLLIDERS
                if (!Application.isPlaying)
                    GameObject.DestroyImmediate(this.staticCollidersRoot.gameObject);
                else
                    Destroy(this.staticCollidersRoot.gameObject);

                this.staticCollidersRoot = new GameObject("StaticColliders");
                this.staticCollidersRoot.transform.parent = this.transform;
                // The root and each collider under it are marked static.
                this.staticCollidersRoot.isStatic = true;

                foreach (SerializedCollider2D sc2d in levelData.staticColliders)
                {
                    GameObject col = new GameObject();
                    col.transform.SetParent(staticCollidersRoot.transform);
                    col.transform.localPosition = Vector3.zero;
                    // Static colliders go on the foot collider layer with the map static collider
                    // tag.
                    col.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);
                    col.name = "Collider";
                    col.tag = Globals.TagDictionary.MAPSTATICCOLLIDER;
                    col.isStatic = true;

                    sc2d.AddToGameObject(col);
                }

                foreach (SerializedCollider2D sc2d in levelData.solidColliders)
                {
                    GameObject col = new GameObject();
                    col.transform.SetParent(staticCollidersRoot.transform);
                    col.transform.localPosition = Vector3.zero;
                    col.layer = LayerMask.NameToLayer(Globals.LayerDictionary.SOLID_OBJECTS);
                    col.name = "Solid Collider";
                    // Solid colliders go on the solid object layer and are tagged as interior
                    // walls in interior levels during play, as plain walls otherwise.
                    col.tag = (Application.isPlaying && levelData.isInterior) ? Globals.TagDictionary.WALL_INTERIOR : Globals.TagDictionary.WALL;
                    col.isStatic = true;

                    sc2d.AddToGameObject(col);
                }

                //AREA OBJECTS
                if (!Application.isPlaying)
                    GameObject.DestroyImmediate(this.areasRoot);
                else
                    Destroy(this.areasRoot);

                this.areasRoot = new GameObject("Areas");
                this.areasRoot.transform.parent = this.transform;

                prefabInstantiated = false;

                foreach(SerializedMapObject_WarpZone mapObject in levelData.warpZones)
                {
                    GameObject mapObj = mapObject.CreateMapObject(out prefabInstantiated);
                    mapObj.transform.parent = this.areasRoot.transform;

                    // Warp zones are still created when warpers are disabled, only left inactive.
                    if (!enableWarpers)
                        mapObj.SetActive(false);
				}

				foreach(SerializedMapObject_MapArea mapObject in levelData.mapAreas)
				{
					GameObject mapObj = mapObject.CreateMapObject(out prefabInstantiated);
					mapObj.transform.parent = this.areasRoot.transform;

					// A tagged area adds its MapArea bounds to that tag's list, so several areas
					// can share one tag; untagged areas are not listed.
					if (!string.IsNullOrEmpty (mapObject.tag)) {
						if (!TaggedAreas.ContainsKey (mapObject.tag) || TaggedAreas[mapObject.tag] == null) {
							TaggedAreas[mapObject.tag] = new List<Rect>();
						}
						TaggedAreas[mapObject.tag].Add(mapObj.GetComponent<MapArea>().bounds);
					}
				}
                
                //LIGHT OBJECTS
                if (!Application.isPlaying)
                    GameObject.DestroyImmediate(this.lightSourcesRoot);
                else
                    Destroy(this.lightSourcesRoot);

                this.lightSourcesRoot = new GameObject("LightSources");
                this.lightSourcesRoot.transform.parent = this.transform;
                prefabInstantiated = false;

                if (lightData != null)
                {
                    foreach (SerializedMapObject_LightSource mapObject in lightData.lightSources)
                    {
                        GameObject mapObj = mapObject.CreateMapObject(out prefabInstantiated);
                        mapObj.transform.parent = this.lightSourcesRoot.transform;
                    }
                }
                
                if (!Application.isPlaying)
                    GameObject.DestroyImmediate(this.propsRoot.gameObject);
                else
                    Destroy(this.propsRoot.gameObject);

                this.propsRoot = new GameObject("Props");
                this.propsRoot.transform.parent = this.transform;

                // An empty group under Props, created on every load.
                GameObject notSerializedProps = new GameObject("NotSerialized");
                notSerializedProps.transform.SetParent(this.propsRoot.transform);

                prefabInstantiated = false;
                
                if(propsData != null)
                {
	                foreach (SerializedMapObject<MonoBehaviour> mapObject in propsData.genericProps)
	                {
	                    GameObject mapObj = mapObject.CreateMapObject(out prefabInstantiated);
	                    mapObj.transform.parent = this.propsRoot.transform;
	                }
	                
	                foreach (var mapObject in propsData.cableRenderers)
	                {
	                    GameObject mapObj = mapObject.CreateMapObject(out prefabInstantiated);
	                    mapObj.transform.parent = this.propsRoot.transform;
	                }
	                
	                foreach (var propCollider in propsData.propColliders)
	                {
	                    GameObject col = new GameObject();
	                    col.transform.SetParent(propsRoot.transform);
	                    col.transform.localPosition = Vector3.zero;
	                    col.layer = LayerMask.NameToLayer(Globals.LayerDictionary.FOOT_COLLIDERS);
	                    col.name = "Foot Collider";
	                    col.isStatic = true;
	                    
	                    propCollider.AddToGameObject(col);
	                }
	            }

                //PATROL PATHS ON THE WAY
                if(Application.isPlaying)
                {
                    //I need to do this here because the characters are spawned on Level.Start() (loading happens on Awake())
                    patrolCache = new Dictionary<string, LevelDataClass.PatrolPathData>();

                    //This loop will decide whether we need to take care of the patrols or not
                    for (int i = 0; i < levelData.patrolData.Count; i++)
                    {
                        //Find a transform that has a CharacterSpawner component attached
                        Transform characterTransform = objectsRoot.transform.Find(levelData.patrolData[i].characterName);
                        CharacterSpawner characterSpawnerRef = null;

                        // Every patrol entry is cached by character name, even when no spawner of
                        // that name is a direct child of Objects (Transform.Find with a plain name
                        // searches direct children only). Dictionary.Add throws if two entries
                        // share a name.
                        patrolCache.Add(levelData.patrolData[i].characterName, levelData.patrolData[i]);
                        if (characterTransform != null)
                        {
                            characterSpawnerRef = characterTransform.GetComponent<CharacterSpawner>();
                        }

                        //If we found one, set the behavior to Patrol and add a delegate, and add delegate that restores the move of this patroll
                        if (characterSpawnerRef != null)
                        {
                            characterSpawnerRef.startingBehaviour = ArtificialIntelligence.DataStructures.MovementBehaviours.Patrol;
                            // The spawned character's name is the lookup key. The entry is removed
                            // once applied, so only the first spawn of that name receives the
                            // patrol points, the timeouts (copied into a new list) and the reverse
                            // flag.
                            characterSpawnerRef.OnSpawn += delegate (GameCharacter chara) {
                                if (patrolCache.ContainsKey(chara.name))
                                {
                                    chara.CharacterInput.SetPatrol(patrolCache[chara.name].patrolPoints, new List<float>(patrolCache[chara.name].timeouts), patrolCache[chara.name].reverse);
                                    patrolCache.Remove(chara.name);
                                }
                            };
                        }
                    }
                }

                // Runs after every object of the level exists, before the one-frame wait.
                ObjectDictionary.LinkWaitingObjects();

                // Waits one frame; objects passed to Destroy above are removed at the end of this
                // frame, before the graphics refresh runs.
                yield return null;

                if(Application.isPlaying)
                {
                    RefreshGraphicPipelineParameters();
                }

                //Load post-processing parameters in the MapCamera
                if (Application.isPlaying)
                {
                    if (levelData.effects_rain)
                    {
                        if (chainedFilters == null)
                            chainedFilters = new List<ImagePostProcess>();

                        //Check if rain was loaded previously
                        bool loadRain = true;
                        // Rain counts as loaded when an extra filter component holds exactly one
                        // Rain filter, as the ones created below do.
                        foreach (ImagePostProcess ipp in chainedFilters)
                        {
                            if (ipp.filters.Length == 1 && ipp.filters[0].filter == ImagePostProcess.FilterType.Rain)
                            {
                                loadRain = false;
                            }
                        }
                
                        // Add Rain filter
                        if (loadRain) {
                            ImagePostProcess ipp = null;
							// Searches the camera's main ImagePostProcess for its Rain entry and
							// copies that material into a new single-filter component; the ipp
							// check ends the search at the first match, and no Rain entry means no
							// filter is added.
							for (int i = 0; i < this.MapCamera.GetComponent<ImagePostProcess>().filters.Length && ipp == null; i++) 
							{
								if (this.MapCamera.GetComponent<ImagePostProcess>().filters [i].filter == ImagePostProcess.FilterType.Rain) 
								{
									ipp = this.MapCamera.gameObject.AddComponent<ImagePostProcess> ();
									ipp.filters = new ImagePostProcess.FilterMaterial[1];
									ipp.filters [0].filter = ImagePostProcess.FilterType.Rain;
									ipp.filters [0].material = this.MapCamera.GetComponent<ImagePostProcess> ().filters [i].material;
                                    ipp.filters[0].active = true;

									chainedFilters.Add (ipp);

									// The rain sound is created at half volume only if none is
									// saved, so a sound kept from the previous level goes on
									// playing rather than starting twice.
									if(AudioHelper.GetSavedInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN) == null)
									{
										var rainAudioInstance = AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN);
										rainAudioInstance.setVolume (0.5f);
										rainAudioInstance.start ();

										AudioHelper.SaveInstance (AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_RAIN, rainAudioInstance);
									}
								}
							}
                        }
                    }
                }
            } // if(success)
        } // if(levelData != null)
        else
		    globalSuccess = false;

        // Reached on success and failure alike, undoing the hiding done at the start.
        this.MapCamera.cullingMask = originalCameraCullingMask;
        DynamicLightCamera.enabled = true;

		//Callbacks
        if (OnFinish != null)
            OnFinish(globalSuccess, levelData);
		
		// Fires after the OnFinish callback, with level data first and success second, the reverse
		// of OnFinish's argument order.
		if (this.OnMapLoadFinish != null)
			OnMapLoadFinish(levelData, globalSuccess);
    }

    #endregion

    /// <summary>
    /// Places the first four children of the bounds object that have an EdgeCollider2D on the
    /// north, east, south and west sides of the box, in that order. Each sits at the centre of its
    /// side with x scale equal to that side's length, and east and west are turned 90 degrees.
    /// Children without an edge collider are skipped and don't advance the count, and any beyond
    /// the fourth are left untouched. Size 20x12 at offset 0 puts north at (0, 6) scaled 20 and
    /// east at (10, 0) scaled 12.
    /// </summary>
    void CreateBorderBounds()
    {
        int child = 0;
        foreach (Transform t in this.backgroundBounds.transform)
        {
            if (t.GetComponent<EdgeCollider2D>() != null)
            {
                switch (child)
                {
                    case 0://North
                        t.localPosition = this.backgroundBounds.offset + Vector2.up * (this.backgroundBounds.size.y/ 2.0f);
                        t.localScale = new Vector3(this.backgroundBounds.size.x, 1.0f, 1.0f);
                        break;
                    case 1://East
                        t.localPosition = this.backgroundBounds.offset + Vector2.right * (this.backgroundBounds.size.x / 2.0f);
                        t.localScale = new Vector3(this.backgroundBounds.size.y, 1.0f, 1.0f);
                        t.localRotation = Quaternion.Euler(0.0f, 0.0f, 90.0f);
                        break;
                    case 2://South
                        t.localPosition = this.backgroundBounds.offset + Vector2.down * (this.backgroundBounds.size.y/ 2.0f);
                        t.localScale = new Vector3(this.backgroundBounds.size.x, 1.0f, 1.0f);
                        break;
                    case 3://West
                        t.localPosition = this.backgroundBounds.offset + Vector2.left * (this.backgroundBounds.size.x / 2.0f);
                        t.localScale = new Vector3(this.backgroundBounds.size.y, 1.0f, 1.0f);
                        t.localRotation = Quaternion.Euler(0.0f, 0.0f, 90.0f);
                        break;
                }
                child++;
            }
        }
    }

    /// <summary>
    /// Sets the bounds as fractions of the background size: width and height scale the size, and x
    /// and y place the centre, with 0.5 meaning centred. A 20-unit-wide background with
    /// widthPercentage 0.5 and xPercentage 0.25 gives a 10-unit box offset by -5, spanning -10 to 0
    /// locally.
    /// </summary>
    public void ChangeBorderBounds(float widthPercentage = 1f, float heightPercentage = 1f, float xPercentage = 0.5f, float yPercentage = 0.5f)
    {
        this.backgroundBounds.size = new Vector2(this.backgroundImage.bounds.size.x * widthPercentage, this.backgroundImage.bounds.size.y * heightPercentage);
        this.backgroundBounds.offset = new Vector2(this.backgroundImage.bounds.size.x * (xPercentage - 0.5f), this.backgroundImage.bounds.size.y * (yPercentage - 0.5f));

        this.CreateBorderBounds();

        //Invoke event
        if (this.OnBoundsChange != null)
            this.OnBoundsChange(this.backgroundBounds.bounds);
    }

    /// <summary>
    /// Takes the box centre offset and size directly, in the collider's local units.
    /// </summary>
    public void ChangeBorderBoundsDirect(float xPosition, float yPosition, float width, float height)
    {
        this.backgroundBounds.size = new Vector2(width, height);
        this.backgroundBounds.offset = new Vector2(xPosition, yPosition);

        this.CreateBorderBounds();
        
        //Invoke event
        if (this.OnBoundsChange != null)
            this.OnBoundsChange(this.backgroundBounds.bounds);
	}

	/// <summary>
	/// Converts side coordinates to size and centre: left -4, right 6, top 5, bottom -3 give a 10x8
	/// box centred at (1, 1).
	/// </summary>
	public void ChangeBorderBoundsBySides(float left, float right, float top, float bottom)
	{
		this.backgroundBounds.size = new Vector2(right - left, top - bottom);
		this.backgroundBounds.offset = new Vector2((right + left) / 2.0f, (top + bottom) / 2.0f);
        
		this.CreateBorderBounds();
		
		//Invoke event
		if (this.OnBoundsChange != null)
			this.OnBoundsChange(this.backgroundBounds.bounds);
	}

    void OnDestroy()
    {
		// The Objects material is shared, so its size vectors are zeroed when this renderer goes
		// away rather than left holding this map's values.
		if (this.specialTexturesMaterials.ContainsKey(MaterialDictionaryType.Objects))
		{
			this.specialTexturesMaterials[MaterialDictionaryType.Objects].SetVector("_BackgroundSize", new Vector4(0.0f, 0.0f, 0.0f, 0.0f));
			this.specialTexturesMaterials[MaterialDictionaryType.Objects].SetVector("_CameraSize", Vector3.zero);
		}
    }

    /// <summary>
    /// Deletes old tile copies and places the foreground so its bottom edge sits on the
    /// background's bottom edge at x 0. It then adds up to four copies on each side until the row
    /// reaches the background's side edges. Only the foreground renderer's own bounds are measured,
    /// so the copies do not change the loop tests.
    /// </summary>
    public void SetupForeground()
    {
        if (this.foregroundImage == null)
            return;

        // Iterates backwards, so in edit mode DestroyImmediate does not shift children still to be
        // visited.
        for (int i = this.foregroundImage.transform.childCount - 1; i >= 0; i--)
        {
            if (!Application.isPlaying)
                GameObject.DestroyImmediate(this.foregroundImage.transform.GetChild(i).gameObject);
            else
                Destroy(this.foregroundImage.transform.GetChild(i).gameObject);
        }

        if (this.foregroundImage.sprite != null)
        {
            this.foregroundImage.transform.position = new Vector3(0.0f, -this.backgroundImage.bounds.extents.y + this.foregroundImage.bounds.extents.y, 0.0f);
            this.foregroundImage.GetComponent<ForegroundParallax>().SetAnchorPosition(this.foregroundImage.transform.position.y);
        }
        else
        {
            return;
        }

        //Duplicate on the left
        int amount = 0;
        GameObject go = null;
        SpriteRenderer sr = null;
        // The leftmost tile's left edge so far is extents minus size times (amount + 1), and a
        // copy is added while that edge lies right of the background's left edge. With background
        // extents 20 and foreground width 16, -8 > -20 adds a copy at -16, then -24 stops the
        // loop.
        while ((this.foregroundImage.bounds.extents.x - this.foregroundImage.bounds.size.x * (amount + 1)) > -this.backgroundImage.bounds.extents.x && amount < 4)
        {
            go = new GameObject();
            go.layer = this.foregroundImage.gameObject.layer;
            sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = this.foregroundImage.sprite;
            sr.sharedMaterial = this.foregroundImage.sharedMaterial;
            sr.sortingOrder = this.foregroundImage.sortingOrder;
            go.transform.SetParent(this.foregroundImage.transform);
            go.transform.localPosition = new Vector3(-this.foregroundImage.bounds.size.x * (amount + 1), 0.0f, 0.0f);

            amount++;
        }

        //Duplicate on the right
        amount = 0;
        // Mirror test on the right edge, extents plus size times amount: 8 < 20 adds a copy at 16,
        // then 24 stops.
        while ((this.foregroundImage.bounds.extents.x + this.foregroundImage.bounds.size.x * amount) < this.backgroundImage.bounds.extents.x && amount < 4)
        {
            go = new GameObject();
            go.layer = this.foregroundImage.gameObject.layer;
            sr = go.AddComponent<SpriteRenderer>();
            sr.sharedMaterial = this.foregroundImage.sharedMaterial;
            sr.sortingOrder = this.foregroundImage.sortingOrder;
            sr.sprite = this.foregroundImage.sprite;

            go.transform.SetParent(this.foregroundImage.transform);
            go.transform.localPosition = new Vector3(this.foregroundImage.bounds.size.x * (amount + 1), 0.0f, 0.0f);

            amount++;
        }
    }

    /// <summary>
    /// Initializes the auxiliar camera for creating special textures behind the scenes such as the StaticLightMap
    /// </summary>
    /// <returns>The aux camera.</returns>
    private UnityEngine.Camera InitializeAuxCamera(MaterialDictionaryType textureType)
    {
		// With no camera tagged AuxCamera, a warning is logged and null returned, and callers then
		// skip rendering.
		GameObject auxObject = GameObject.FindGameObjectWithTag("AuxCamera");
		UnityEngine.Camera aux = auxObject != null ? auxObject.GetComponent<UnityEngine.Camera>() : null;
		if (aux == null)
		{
			Debug.LogWarning("Aux camera not found!");
			return null;
		}
		//copy settings from the main camera, but enable manually
		aux.CopyFrom(this.MapCamera);
		// Disabled, so it renders only when Render is called explicitly.
		aux.enabled = false;

		//stick to (0.0f, 0.0f)
		aux.transform.position = Vector3.zero;

		//this is in the background's space
		float pixelsPerUnit = GraphicsHelper.CalculatePixelsPerUnit(this.backgroundImage);
        // The background's pixels per unit convert its texture size to world units: a 1280x720
        // texture at 64 gives a projection spanning -10 to 10 by -5.625 to 5.625, covering the
        // whole background from the origin.
        aux.projectionMatrix = Matrix4x4.Ortho(
            -this.backgroundImage.sprite.texture.width * 0.5f / pixelsPerUnit, this.backgroundImage.sprite.texture.width * 0.5f / pixelsPerUnit,
            -this.backgroundImage.sprite.texture.height * 0.5f / pixelsPerUnit, this.backgroundImage.sprite.texture.height * 0.5f / pixelsPerUnit,
            this.MapCamera.nearClipPlane, this.MapCamera.farClipPlane);

        //clear color is important for shader parameters
		aux.backgroundColor = Color.clear;
		aux.aspect = (float)this.backgroundImage.sprite.texture.width / (float)this.backgroundImage.sprite.texture.height;

		aux.rect = new Rect(0.0f, 0.0f, 1.0f, 1.0f);

		// One texture per type, with the background texture's pixel size and point filtering. It
		// is reused while cached, and RefreshGraphicPipelineParameters empties the cache so the
		// next load sizes it to the new background.
		if (!this.specialTexturesRT.ContainsKey(textureType) || this.specialTexturesRT[textureType] == null)
		{
			this.specialTexturesRT[textureType] = new RenderTexture(this.backgroundImage.sprite.texture.width, this.backgroundImage.sprite.texture.height, 0);
			this.specialTexturesRT[textureType].filterMode = FilterMode.Point;
			this.specialTexturesRT[textureType].anisoLevel = 0;
			this.specialTexturesRT[textureType].Create();
		}

		aux.targetTexture = this.specialTexturesRT[textureType];
		
		return aux;
	}

    /// <summary>
    /// Initializes the generation of a special texture and switches on/off the objects that will or not be seen in that specific texture
    /// </summary>
    /// <param name="textureType"></param>
    private void CreateSpecialMap(MaterialDictionaryType textureType)
    {
        UnityEngine.Camera aux = this.InitializeAuxCamera(textureType);

		if (aux == null)
			return; //failsafe

		List<ObjectShadowCaster> raycastHitList = new List<ObjectShadowCaster>();

		if (textureType == MaterialDictionaryType.StaticLightMap)
		{
            //Render only shadow casters that are static on the aux camera
            aux.cullingMask = LayerMask.GetMask(new string[] { Globals.LayerDictionary.SHADOW_CASTERS, Globals.LayerDictionary.LIGHT_SOURCES });

            //Prepare light sources for rendering
            foreach (LightSource ls in this.lightSourcesRoot.gameObject.GetComponentsInChildren<LightSource>(true))
            {
                // Only non-dynamic Spot and BackgroundDecoration lights contribute; every other
                // light is switched off for this render.
                if ((ls.lightType == LightSource.SourceType.Spot ||
                    ls.lightType == LightSource.SourceType.BackgroundDecoration) && !ls.dynamic)
                {
                    //Turn on light source so that objects can register
                    if (!ls.gameObject.activeSelf)
                        ls.gameObject.SetActive(true);

                    //Turn on shadow casters detected by light sources
                    foreach (SpriteRenderer sr in this.objectsRoot.gameObject.GetComponentsInChildren<SpriteRenderer>())
                    {
                        // Each sprite under Objects that has a MapObject is tested against this
                        // light, using its foot area centre when it has one and its transform
                        // position otherwise.
                        MapObject mo = sr.gameObject.GetComponent<MapObject>();
                        if (mo != null && !ls.dynamic)
                        {
							Vector2 mapObjectPosition = Vector2.zero;

							//Choose the top/bottom limit for the shadow caster
                            if(mo.footArea != null)
                            {
                                mapObjectPosition = mo.footArea.bounds.center;
                            }
                            else
                            {
                                mapObjectPosition = mo.transform.position;
                            }

                            //Base decision whether to show a shadow caster or not using the light source that will be active
                            Vector2 distToLight = mapObjectPosition - ((Vector2)ls.transform.position);
							// Only objects within the light's radius get their shadow caster,
							// found even when inactive, turned on and angled toward the light.
							if (distToLight.magnitude <= ls.Radius)
							{
								//NOTE: found another way for angle caching. Until now we have calculated angles everytime the caster is registered with cached positions.
								float angleToMapObject = ls.CalculateAngleNormalized(mapObjectPosition);
                                // Casters found disabled are recorded, so the loop at the end can
                                // switch them off again after rendering.
                                ObjectShadowCaster sc = mo.transform.GetComponentInChildren<ObjectShadowCaster>(true);
								if (sc != null)
								{
									//Because the light sources recalculates angles before rendering, we need to keep track of all un-switched components to recalculate their angles as well
									if (!sc.enabled && !raycastHitList.Contains(sc))
										raycastHitList.Add(sc);

									// A caster already tied to a light is taken over only by that
									// same light or by one no farther away. The distance compares
									// the object position to this light against the caster's own
									// position to its registered light.
									bool okToRegister = true;
									if (sc.RegisteredLightSources != null)
									{
										okToRegister = false; // default for overlapping case

										if (ls == sc.RegisteredLightSources ||
											distToLight.magnitude <= (((Vector2)sc.transform.position) - (Vector2)sc.RegisteredLightSources.transform.position).magnitude)
											okToRegister = true;
									}

									if (okToRegister)
									{
										if (!sc.enabled && !raycastHitList.Contains(sc))
											raycastHitList.Add(sc);
	
										sc.SwitchEnabled(true);
										sc.SetAngle(angleToMapObject);
	
	                                    //Prepare light source and caster rendering
	                                    ls.RegisterCaster(sc, true);
									}
                                }
                            }
                        }
                    }
                } 
                else
                    ls.Switch(false);
            }
        }
        else
        {
            Debug.LogError("unsupported");
        }
        
        aux.Render();
        
        aux.Render();

		// The light map is bound to the background material, the shared Objects material and the
		// map camera's post-process material, which also gets the view size and the background
		// size in world units.
		if (textureType == MaterialDictionaryType.StaticLightMap)
        {
			this.backgroundImage.material.SetTexture("_StaticLightMap", this.specialTexturesRT[MaterialDictionaryType.StaticLightMap]);
			this.specialTexturesMaterials[MaterialDictionaryType.Objects].SetTexture("_StaticLightMap", this.specialTexturesRT[MaterialDictionaryType.StaticLightMap]);
			this.MapCamera.GetComponent<ImagePostProcess>().material.SetTexture("_StaticLightMap", this.specialTexturesRT[textureType]);
			this.MapCamera.GetComponent<ImagePostProcess>().material.SetVector("_CameraSize", GraphicsHelper.OrthographicBounds(this.MapCamera).size);
			this.MapCamera.GetComponent<ImagePostProcess>().material.SetVector("_StaticLightMapSize", new Vector4(backgroundImage.bounds.size.x, backgroundImage.bounds.size.y, 0, 0));
        }

		// Casters that were switched on only for this pass are turned off again.
		for (int i = 0; i < raycastHitList.Count; ++i)
			raycastHitList[i].SwitchEnabled(false);

		// Turn lights off so that they are not rendered by main camera
		foreach (LightSource ls in this.lightSourcesRoot.gameObject.GetComponentsInChildren<LightSource>(true))
			ls.Switch (ls.dynamic);
    }

	#region Parameter setting methods
	/// <summary>
	/// Refreshes the graphic pipeline parameters. MUST be called whenever a new room is loaded
	/// </summary>
    private void RefreshGraphicPipelineParameters()
    {
		//Clear old render textures if they exist
		foreach (KeyValuePair<MaterialDictionaryType, RenderTexture> item in this.specialTexturesRT)
		{
			// Each cached texture is discarded and released, then the cache is emptied so
			// CreateSpecialMap allocates one matching the new background.
			item.Value.DiscardContents();
			item.Value.Release();
		}

		this.specialTexturesRT.Clear ();

		//Create static light map if possible
        this.CreateSpecialMap(MaterialDictionaryType.StaticLightMap);
		
		//Update shader parameters
		if (this.specialTexturesMaterials.ContainsKey(MaterialDictionaryType.Objects))
		{
			// The shared Objects material gets the background's world size and the current view
			// size.
			this.specialTexturesMaterials[MaterialDictionaryType.Objects].SetVector("_BackgroundSize", new Vector4(this.backgroundImage.bounds.size.x, this.backgroundImage.bounds.size.y, 0.0f, 0.0f));
			this.specialTexturesMaterials[MaterialDictionaryType.Objects].SetVector("_CameraSize", GraphicsHelper.OrthographicBounds(this.MapCamera).size);
        }
    }
    #endregion

    public RenderTexture GetSpecialTexureMap(MaterialDictionaryType textureType)
    {
		// Throws KeyNotFoundException if the type has no cached texture yet, as before the first
		// refresh or when no aux camera was found.
		return this.specialTexturesRT[textureType];
	}

	public void CreateStaticLightMap()
	{
		// Reuses the cached texture if one exists; unlike RefreshGraphicPipelineParameters it
		// neither releases textures nor updates the Objects material's size vectors.
		this.CreateSpecialMap (MaterialDictionaryType.StaticLightMap);
	}
    #endregion
}
