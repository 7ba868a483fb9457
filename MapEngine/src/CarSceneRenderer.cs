/*
 * Drives a side-scrolling road scene: each frame it shifts the street, background and foreground
 * textures by UV offset, slides a strip of decorative props and a duplicate of it, and adds up the
 * distance travelled. Awake letterboxes or pillarboxes the camera to 16:9 and builds the dynamic
 * light render texture. It also freezes the props and creates the duplicate that Update leapfrogs
 * with the original. SetupScreen is public and not called from this class; it sizes and stacks the
 * layers and their colliders around the street's width. Coroutines run the film-style intro and
 * hit overlays and a decaying camera shake, and Update also refreshes the count of visible
 * enemies.
 */
using UnityEngine;
using System.Collections;

public class CarSceneRenderer : MonoBehaviour
{
    public const float Z_OFFSET = 0.5f;

    private const float INTRO_SPEED = 1.0f;
    private const float HIT_EFFECT_SPEED = 0.45f;
    
    public Transform street;
    public Transform carsLayer;
    public Transform[] backgrounds;
    public Transform foreground;
    public Transform rollingProps;

    /// <summary>
    /// Duplicate of rollingProps created in Awake; it stays null when rollingProps has no children.
    /// </summary>
    private Transform rollingProps_Copy;
    /// <summary>
    /// World units scrolled since the props last wrapped; Update compares it with 1.5 times the
    /// reenter coordinate.
    /// </summary>
    private float rollingPropsOffset;

    public float foregroundOffset;

    private MeshRenderer renderer_street;
    /// <summary>
    /// Holds the backgrounds in order, then the foreground as the last entry when one is assigned.
    /// </summary>
    private MeshRenderer[] scrollingRenderers;
    public Camera camera;
    public Camera dynamicLightCamera;
    public Camera bulletsCamera;
    public ImagePostProcess filmOffsetEffect;
    public Vector2 referenceResolution = new Vector2(1920.0f, 1080.0f);

    [Range(0, 1000)]
    public int rollingSpeed;
    public int rollingSpeedDelta;
    public Direction rollingDirection;
    /// <summary>
    /// Static, so it survives scene reloads; Awake compares it with the scene script's name to set
    /// FirstLevelTry.
    /// </summary>
    public static string lastLoadedScriptName = string.Empty;

    private float pixelDelta;
    /// <summary>
    /// Chooses which strip Update moves at the next wrap: true moves the original, false the
    /// duplicate, and it toggles each time.
    /// </summary>
    private bool rollingPropsSwitch = true;
    /// <summary>
    /// Farthest prop x in the scroll direction, found in Awake; it stays at float.MaxValue or
    /// float.MinValue when rollingProps has no children.
    /// </summary>
    private float rollingPropsReenterCoordinate;
    /// <summary>
    /// Extra pixels added each frame to each scrolling layer's shift, indexed like
    /// scrollingRenderers: entry i for backgrounds[i], and the entry after the backgrounds for the
    /// foreground. It needs at least that many entries, and unlike rollingSpeed it is not scaled by
    /// Time.deltaTime.
    /// </summary>
    public int[] speedRollofFactors;

    public Rect waterArea;
    public int maxEnemyInScene = 1;
    public SceneScript sceneScript;
    public bool allowPlayerBackOverflow;

    public float TotalScrollDistance { get; private set; }
    public int EnemiesInScene { get; private set; }
    /// <summary>
    /// Stops TotalScrollDistance from growing, while textures and props keep scrolling.
    /// </summary>
    public bool PauseDistanceCalculation { get; set; }
    public bool FirstLevelTry { get; private set; }

    public enum Direction { Right, Left }

    void Awake()
    {
        renderer_street = street.GetComponent<MeshRenderer>();
        scrollingRenderers = new MeshRenderer[backgrounds.Length + (foreground != null ? 1 : 0)];

        for (int i = 0; i < scrollingRenderers.Length; i++)
        {
            if (i < backgrounds.Length)
            {
                scrollingRenderers[i] = backgrounds[i].GetComponent<MeshRenderer>();
            }
            else
            {
                scrollingRenderers[i] = foreground.GetComponent<MeshRenderer>();
            }
        }

        if (sceneScript != null)
        {
            Instantiate(sceneScript);
            // True when the scene script differs from the one the previous Awake recorded, so
            // reloading the same level gives false.
            FirstLevelTry = (lastLoadedScriptName != sceneScript.name);
            lastLoadedScriptName = sceneScript.name;
        }

        if (filmOffsetEffect != null)
        {
            filmOffsetEffect.ResetMaterial();
        }

        float targetAspect = 16.0f/9.0f;
        int windowW = Screen.width;
        int windowH = Screen.height;
        // Ratio of the 16:9 target to the window aspect. At 1024x768 it is 1.778 / 1.333 = 1.333,
        // so the viewport height becomes 0.75 at y 0.125, leaving bars above and below.
        float scaleHeight = targetAspect/((float) windowW/(float) windowH);
        camera.rect = new Rect(0, (1.0f - 1.0f/scaleHeight) / 2.0f, 1.0f, 1.0f / scaleHeight);

        // A window wider than 16:9 pushes the height above 1. At 2560x1080 scaleHeight is 0.75, so
        // the view is pillarboxed instead, with x 0.125 and width 0.75.
        if (camera.rect.height > 1.0f)
        {
            camera.rect = new Rect((1-scaleHeight) / 2, 0, scaleHeight, 1.0f);
            float cameraAspect = Camera.main.aspect;
            float left = this.street.transform.localScale.x;
            // The orthographic size is half the view height, so half the view width is size times
            // aspect. Dividing the street width by twice the aspect makes the street span the view
            // exactly.
            float orthoF = left/(cameraAspect * 2);
            camera.orthographicSize = orthoF;
        }

        if (dynamicLightCamera.targetTexture != null)
        {
            dynamicLightCamera.targetTexture.Release();
        }
        // The light camera renders at 1.5 times the main camera's pixel size and orthographic
        // size, so it covers a wider area at the same pixel density. Its texture goes to the
        // post-process material as the light mask.
        dynamicLightCamera.targetTexture = new RenderTexture((int)(camera.pixelWidth*1.5f), (int)(camera.pixelHeight*1.5f), 0);
        dynamicLightCamera.orthographicSize = camera.orthographicSize * 1.5f;
        camera.GetComponent<ImagePostProcess>().ResetMaterial();
        camera.GetComponent<ImagePostProcess>().SetDynamicLightMask(dynamicLightCamera.targetTexture);
        camera.GetComponent<ImagePostProcess>().material.SetTexture("_DynamicLightMap", dynamicLightCamera.targetTexture);

        if (bulletsCamera != null)
        {
            // Matches the bullet camera to the main camera once the viewport and size above are
            // final.
            bulletsCamera.orthographicSize = camera.orthographicSize;
            bulletsCamera.rect = camera.rect;
        }

        // Starts at the opposite extreme so the first prop replaces it: the search keeps the
        // largest x when rolling Right and the smallest x when rolling Left.
        float yDeathCoordinates = rollingDirection == Direction.Left ? float.MaxValue : float.MinValue;

        foreach (Transform tr in rollingProps)
        {
            // correct height setup
            if (tr.gameObject.GetComponent<MapObjectBehaviour>() != null && foreground != null)
            {
                // Shifts each prop's height offset by the foreground's depth relative to 1.
                tr.gameObject.GetComponent<MapObjectBehaviour>().heightOffset -= foreground.transform.position.z - 1f;
            }

            foreach (Behaviour b in tr.GetComponentsInChildren<Behaviour>())
            {
                System.Type behaviourType = b.GetType();
                // Props are scenery only: every behaviour other than these rendering, map-object
                // and vehicle-input types is disabled, and the loop below switches off all
                // colliders, so the props neither run logic nor collide.
                if (behaviourType != typeof(SpriteRenderer) && behaviourType != typeof(MeshFilter)
                    && behaviourType != typeof(MeshRenderer) && behaviourType != typeof(MapObjectBehaviour)
                    && behaviourType != typeof(VehicleInput))
                {
                    b.enabled = false;
                }
            }

            foreach (Collider c in tr.GetComponentsInChildren<Collider>())
            {
                c.enabled = false;
            }

            // retrieve rolling props x coordinate
            if ((tr.transform.position.x > yDeathCoordinates && rollingDirection == Direction.Right)
                || (tr.transform.position.x < yDeathCoordinates && rollingDirection == Direction.Left))
            {
                yDeathCoordinates = tr.transform.position.x;
            }
        }
        
        rollingPropsReenterCoordinate = yDeathCoordinates;
        if (yDeathCoordinates != float.MaxValue && yDeathCoordinates != float.MinValue)
        {
            // Places the duplicate 1.5 times farther out than the farthest prop, so it trails the
            // original strip in the scroll direction.
            rollingProps_Copy = (Instantiate(rollingProps.gameObject, new Vector3(yDeathCoordinates * 1.5f, rollingProps.position.y, rollingProps.position.z), Quaternion.identity) as GameObject).transform;
        }

        if (filmOffsetEffect != null)
        {
            StartCoroutine(IntroAnimation_());
        }
    }

	void Update()
	{
        int oppositeDirection = rollingDirection == Direction.Left ? -1 : 1;
        // Pixels to shift this frame: at rollingSpeed 300, rollingSpeedDelta 0 and a 0.02 s frame,
        // that is 6.
        pixelDelta = (rollingSpeed + rollingSpeedDelta) * Time.deltaTime;
        // Pixels become UV by dividing by the texture width, so 6 pixels on a 1024-wide texture is
        // about 0.0059. The sign comes from oppositeDirection, which is -1 for Left and 1 for
        // Right.
        float offset = pixelDelta / renderer_street.material.mainTexture.width;
        renderer_street.material.mainTextureOffset = new Vector2(renderer_street.material.mainTextureOffset.x + (offset * oppositeDirection), 0);

        for (int i = 0; i < scrollingRenderers.Length; i++)
        {
            if (!scrollingRenderers[i].gameObject.activeSelf)
                continue;
            // Each active layer adds its roll-off pixels and divides by its own texture width, so
            // layers move at different rates for parallax.
            offset = (pixelDelta + speedRollofFactors[i]) / scrollingRenderers[i].material.mainTexture.width;
            scrollingRenderers[i].material.mainTextureOffset = new Vector2(scrollingRenderers[i].material.mainTextureOffset.x + (offset * oppositeDirection), 0);
        }

        // Converts the pixel shift to world units with the global pixels per unit; the props, the
        // distance total and the wrap counter all use this value.
        float distanceCount = pixelDelta / Globals.Globals.DEFAULT_PPU;
        if (!PauseDistanceCalculation)
        {
            TotalScrollDistance += distanceCount;
        }
        rollingPropsOffset += distanceCount;
        // Moves the props toward -x when rolling Right and toward +x when rolling Left.
        this.rollingProps.transform.Translate(Vector3.left * distanceCount * oppositeDirection);

        if (rollingProps_Copy != null)
        {
            rollingProps_Copy.transform.Translate(Vector3.left * distanceCount * oppositeDirection);
        }

		// Wraps once the props have travelled 1.5 times the farthest prop coordinate, and sends
		// one strip back to that entry point. With no props the coordinate is float.MaxValue or
		// MinValue, the product overflows to infinity, and this never fires.
		if (rollingPropsOffset >= Mathf.Abs(rollingPropsReenterCoordinate * 1.5f)) 
		{
			rollingPropsOffset = 0.0f;
			if (rollingPropsSwitch)
            {
                rollingProps.transform.position = new Vector3(rollingPropsReenterCoordinate * 1.5f, rollingProps.position.y, rollingProps.position.z);
            }
            else
            {
                rollingProps_Copy.transform.position = new Vector3(rollingPropsReenterCoordinate * 1.5f, rollingProps.position.y, rollingProps.position.z);
            }
            rollingPropsSwitch = !rollingPropsSwitch;
		}

        EnemiesInScene = _EnemiesInScene();
	}

    /// <summary>
    /// Sets the main camera's orthographic size so the street spans the view width, then sizes,
    /// tiles and stacks the background and foreground quads around the street, and fits their
    /// colliders to the visible area.
    /// </summary>
    public void SetupScreen()
    {
        float cameraAspect = Camera.main.aspect;
        float left = this.street.transform.localScale.x;
        float orthoF = left/(cameraAspect * 2);
        Camera.main.orthographicSize = orthoF;

        // Tiles the street texture once for every two world units of street width.
        street.GetComponent<MeshRenderer>().sharedMaterial.mainTextureScale = new Vector2(this.street.localScale.x/2f, 1f);
        for (int i = 0; i < backgrounds.Length; i++)
        {
            if (i == backgrounds.Length-1)
            {
                float backgroundHeight = orthoF - this.street.localScale.y * 0.5f - this.street.transform.position.y;
                backgrounds[i].localScale = new Vector3(backgrounds[i].localScale.x, backgroundHeight, backgrounds[i].localScale.z);
            }
            // Each layer keeps its texture's aspect at the street's width and tiles horizontally
            // by reference width over texture width. A 960-pixel texture with the default 1920
            // reference repeats twice.
            var textureRatio = ((float)backgrounds[i].GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width) / ((float)backgrounds[i].GetComponent<MeshRenderer>().sharedMaterial.mainTexture.height);
            var referenceRatio = referenceResolution.x / backgrounds[i].GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width;
            backgrounds[i].transform.localScale = new Vector3(left, left / textureRatio);
            backgrounds[i].GetComponent<MeshRenderer>().sharedMaterial.mainTextureScale = new Vector2(referenceRatio, 1f);
            // Every background sits with its bottom on the street's top edge; z grows by 0.5 per
            // index, so later entries lie farther back.
            backgrounds[i].position = new Vector3(0.0f, this.street.transform.position.y + this.street.transform.localScale.y * 0.5f + backgrounds[i].localScale.y * 0.5f, (i + 1) * 0.5f);

            var boxCollider = backgrounds[i].GetComponent<BoxCollider2D>();
            if (boxCollider != null)
            {
                float viewHeight = orthoF - this.street.localScale.y * 0.5f - this.street.transform.position.y;
                // Collider size is in local units, so the visible height from the street top to
                // the view top is divided by the quad's height.
                boxCollider.size = new Vector2(1, viewHeight/backgrounds[i].localScale.y);
                // Shifting by (size - 1) / 2 keeps the box's bottom on the quad's bottom edge at
                // -0.5. With size 3 the offset is 1, and 1 - 1.5 = -0.5.
                boxCollider.offset = new Vector2(0, (boxCollider.size.y - 1.0f)/2);
                EdgeCollider2D edge = backgrounds[i].GetComponentInChildren<EdgeCollider2D>();
                if (edge != null)
                {
                    // The edge starts at the bottom corner on the exit side, right for Left and
                    // left for Right, and runs 2 units out and 2 units up in local space.
                    if (rollingDirection == Direction.Left)
                    {
                        edge.points = new Vector2[]{ 
                            new Vector2(backgrounds[i].GetComponent<BoxCollider2D>().offset.x + backgrounds[i].GetComponent<BoxCollider2D>().size.x * 0.5f, backgrounds[i].GetComponent<BoxCollider2D>().offset.y - backgrounds[i].GetComponent<BoxCollider2D>().size.y * 0.5f),
                            new Vector2(backgrounds[i].GetComponent<BoxCollider2D>().offset.x + backgrounds[i].GetComponent<BoxCollider2D>().size.x * 0.5f + 2.0f, backgrounds[i].GetComponent<BoxCollider2D>().offset.y - backgrounds[i].GetComponent<BoxCollider2D>().size.y * 0.5f + 2.0f) };
                    }
                    else
                    {
                        edge.points = new Vector2[]{ 
                            new Vector2(backgrounds[i].GetComponent<BoxCollider2D>().offset.x - backgrounds[i].GetComponent<BoxCollider2D>().size.x * 0.5f, backgrounds[i].GetComponent<BoxCollider2D>().offset.y - backgrounds[i].GetComponent<BoxCollider2D>().size.y * 0.5f),
                            new Vector2(backgrounds[i].GetComponent<BoxCollider2D>().offset.x - backgrounds[i].GetComponent<BoxCollider2D>().size.x * 0.5f - 2.0f, backgrounds[i].GetComponent<BoxCollider2D>().offset.y - backgrounds[i].GetComponent<BoxCollider2D>().size.y * 0.5f + 2.0f) };
                    }
                }
            }
        }

        if (foreground != null)
        {
            var textureRatio = ((float)foreground.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width) / ((float)foreground.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.height);
            var referenceRatio = referenceResolution.x / foreground.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.width;
            foreground.transform.localScale = new Vector3(left, left / textureRatio);
            // The foreground hangs below the street's bottom edge. It is lowered further by
            // foregroundOffset pixels, converted with the renderer's own pixels per unit, and
            // placed at z -2, in front of the street and the cars.
            foreground.position = new Vector3(0.0f, this.street.transform.position.y - foreground.localScale.y/2.0f - foregroundOffset / GraphicsHelper.CalculatePixelsPerUnit(foreground.GetComponent<MeshRenderer>()), -2.0f);
            foreground.GetComponent<MeshRenderer>().sharedMaterial.mainTextureScale = new Vector2(referenceRatio, 1f);

            BoxCollider2D boxCollider = foreground.GetComponent<BoxCollider2D>();
            if (boxCollider != null)
            {
                float viewHeight = orthoF - this.street.localScale.y * 0.5f + this.street.transform.position.y;
                // Centre of a box of height viewHeight whose bottom sits at -orthoF, the bottom of
                // a view centred on y 0. The offset is then made relative to the foreground and
                // divided by its scale into local units.
                float viewBottomOffset = -(orthoF-viewHeight/2.0f);
                float localViewBottomOffset = (viewBottomOffset - foreground.transform.position.y);
                boxCollider.size = new Vector2(1f, viewHeight/foreground.localScale.y);
                boxCollider.offset = new Vector2(0f, localViewBottomOffset/foreground.localScale.y);

                EdgeCollider2D edge = foreground.GetComponentInChildren<EdgeCollider2D>();
                if (edge != null)
                {
                    // Mirrors the background edges: the edge starts at the top corner on the exit
                    // side and runs 2 units out and 2 units down in local space.
                    if (rollingDirection == Direction.Left)
                    {
                        edge.points = new Vector2[]{ 
                            new Vector2(boxCollider.offset.x + boxCollider.size.x * 0.5f, boxCollider.offset.y + boxCollider.size.y * 0.5f),
                            new Vector2(boxCollider.offset.x + boxCollider.size.x * 0.5f + 2.0f, boxCollider.offset.y + boxCollider.size.y * 0.5f - 2.0f) };
                    }
                    else
                    {
                        edge.points = new Vector2[]{ 
                            new Vector2(boxCollider.offset.x - boxCollider.size.x * 0.5f, boxCollider.offset.y + boxCollider.size.y * 0.5f),
                            new Vector2(boxCollider.offset.x - boxCollider.size.x * 0.5f - 2.0f, boxCollider.offset.y + boxCollider.size.y * 0.5f - 2.0f) };
                    }
                }
            }
        }

        // Puts the cars at z -0.25: in front of the backgrounds, which start at z 0.5, and behind
        // the foreground at -2.
        carsLayer.transform.position = new Vector3(0.0f, 0.0f, - 0.25f);
    }

    public void ShakeCamera(float amount, float speed)
    {
        // Both calls name the coroutine, so StopCoroutine can end a shake that is still running. A
        // new call restarts the decay from full force instead of stacking.
        StopCoroutine("ShakeCamera_");
        StartCoroutine("ShakeCamera_", new float[] { amount, speed });
    }

    /// <summary>
    /// Counts CarInput components under carsLayer that carry either enemy tag, have entered the
    /// scene and are inside the screen. GetComponentsInChildren here skips inactive objects.
    /// </summary>
    int _EnemiesInScene()
    {
        int count = 0;
        foreach (CarInput c in carsLayer.GetComponentsInChildren<CarInput>())
        {
            if (c.gameObject.CompareTag(Globals.TagDictionary.ENEMY) || c.gameObject.CompareTag(Globals.TagDictionary.CAR_ENEMY))
            {
                if (c.EverEnteredScene && c.InsideScreen())
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Overwrites the total directly, whatever PauseDistanceCalculation is set to.
    /// </summary>
    public void ForceScrollDistance(float distance)
    {
        TotalScrollDistance = distance;
    }



    IEnumerator IntroAnimation_()
    {
        filmOffsetEffect.enabled = true;
        float progress = 0.0f;
        float repetitions = 2.0f;

        while (progress < repetitions)
        {
            // The rate is INTRO_SPEED times (2 - progress / 2): 2 per second at the start, easing
            // to 1 at the end. Solving gives progress = 4(1 - e^(-t/2)), which reaches 2 after
            // about 1.39 seconds.
            progress += Time.deltaTime * INTRO_SPEED * (repetitions - progress/repetitions);
            float val = 0.0f;

            val = progress;
            
            // Over two full units of progress, the offsets wrap from 0 to 1 twice while alpha
            // fades from 1 to 0.
            filmOffsetEffect.material.SetFloat("_ScreenOffset", val % 1.0f);
            filmOffsetEffect.material.SetFloat("_OverlayOffset", val % 1.0f);
            filmOffsetEffect.material.SetFloat("_Alpha", 1 - (progress/repetitions));

            yield return null;
        }

        filmOffsetEffect.enabled = false;
    }

    /// <summary>
    /// Public coroutine that the caller must start. Over 1 / 0.45, about 2.2 seconds, alpha rises
    /// and falls as a half sine and the overlay offset cycles four times. The camera bobs through
    /// one full sine of one unit, then both are reset.
    /// </summary>
    public IEnumerator HitAnimation_()
    {
        filmOffsetEffect.enabled = true;
        float progress = 0.0f;
        filmOffsetEffect.material.SetFloat("_ScreenOffset", 0);
        
        while (progress < 1.0f)
        {
            progress += Time.deltaTime * HIT_EFFECT_SPEED;
            float val = Mathf.Sin(progress * Mathf.PI);

            filmOffsetEffect.material.SetFloat("_OverlayOffset",(progress*4) % 1.0f);
            filmOffsetEffect.material.SetFloat("_Alpha", Mathf.Abs(val));

            camera.transform.localPosition = new Vector3(0, Mathf.Sin(progress * Mathf.PI * 2), 0);

            yield return null;
        }

        filmOffsetEffect.enabled = false;
        camera.transform.localPosition = Vector3.zero;
    }

    IEnumerator ShakeCamera_(float[] parameters)
    {
        float amount = parameters[0];
        float speed = parameters[1];

        float shakeForce = 1.0f;
        float elapsedTime = 0.0f;

        // The exponential decay never reaches zero exactly, so the shake ends once the force is
        // below 1%, with a larger speed ending sooner.
        while (shakeForce > 0.01f)
        {
            // Vertical offset oscillating at speed times 10 radians per second, scaled by amount
            // and the current force; the first frame uses force 1.
            camera.transform.localPosition = Vector3.up * amount * shakeForce * Mathf.Sin(elapsedTime * speed * 10);

            yield return null;

            // Force is e to the power of minus elapsed time times speed. The 1% threshold is
            // crossed after ln(100) / speed, about 4.6 / speed seconds, which is 2.3 s at speed 2.
            shakeForce = Mathf.Pow(2.7182818284590f, (-elapsedTime * speed));
            elapsedTime += Time.deltaTime;
        }
        
        camera.transform.localPosition = Vector3.zero;
    }
}
