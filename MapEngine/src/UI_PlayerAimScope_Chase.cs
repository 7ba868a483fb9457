using System.Collections;
using UnityEngine;
using Globals;

/// <summary>
/// Represents the UI controller with the aim scope - the magnifier-like graphic user interface that represents aim - controller by the player
/// </summary>
public class UI_PlayerAimScope_Chase : MonoBehaviour 
{
	#region Constants
	
	/// <summary>
	/// Each round of ammo spans three sprite frames, so a counter with 10 rounds walks through 30
	/// frames from full to empty.
	/// </summary>
	private const int				FRAMES_PER_AMMO					= 3;
	public const float				ASSISTED_AIM_DISTANCE			= 1.25f; // the distance upon which the crosshair will attempt to stay at the same distance as any possible target, takes away about 75% of the mouse input sensitivity when the target is closer than ASSISTED_AIM_DISTANCE
	
	#endregion
	
	#region Public Properties
	public CarInputCrosshairModule 	owner;					// the gun controller this representation belongs to
	public Animator					animator;				// the maginfier effect and crosshair animation
	public AnimatorOverrideController playerSidekickAnimator; // we need this to switch between animations depending on the controller
	public SpriteRenderer 			mainSprite;				// crosshair static sprite
	public SpriteRenderer			ammoCounter;			// ammo readout
	
	private Sprite[] ammoSprites;							// ammo counter sprites (because the number of ammo has a different number of positions)
	private float lastUpdateRequest = 0;					// timestamp for the last updateammocounter request, used to validate the ammo update sequence	
	#endregion

	#region Protected Properties
	
	public LineTracer				tracer;					// the assited aim shape
	public Vector3					tracerOriginOffset;		// the desired offset from the car body
	
	#endregion
	
	#region Private Properties	
	
	private static string AMMOCOUNTER_PATH						= "Graphics/UI/Scope/";					// a relative path for resources
	private static string AMMOCOUNTER_PREFIX					= "ammoCounter_";
	private static string AMMOCOUNTER_SIDEKICK_SUFFIX			= "_blue";								// player sidekick ammo counter graphic suffix										
	
	private bool					registered				= false;						// whether or not the display is registered to the owner
	private int 					currentAmmoCountSprite	= -1;							// the sprite type of counter that we're displaying
	private float					ammoFrameInterval		= 0.05f;						// the timeframe interval, if it's not affected during initialization
	
	#endregion
	
	/// <summary>
	/// Registers the scope with its owner object for appropriate updates
	/// </summary>
	public void RegisterWithOwner()
	{
		if (owner != null)
		{
			owner.OnAmmoChange += UpdateAmmoCounter;
			registered = true;
			
			if (owner.weaponData != null)
			{
				// normalize ammo interval while trying to keep it within the degrees of freedom of the image itself
				ammoFrameInterval = Mathf.Max(0.016f, (1/((float)this.owner.weaponData.fireRate))/(((float)Mathf.Max(owner.weaponData.burstCount, 1))*FRAMES_PER_AMMO));
			}

			if(tracer != null)
			{
				// Sidekick tracers always show, whatever the tracer setting says.
				tracer.gameObject.SetActive( GameSettings.SHOW_AIM_TRACER == GameSettings.TracerOptions.Always || (owner != null && owner.CompareTag(TagDictionary.PLAYER_SIDEKICK)));
			
				// colour for the tracer
				if (tracer.gameObject.activeSelf)
				{
					if ( owner != null && (owner.CompareTag(TagDictionary.PLAYER) || 
                        					(owner.CompareTag(TagDictionary.UNTAGGED) && owner.parentInput != null && owner.parentInput.CompareTag(TagDictionary.PLAYER))))
					{
						tracer.SetColor( new Color(1f, 0, 0f, 0.4f));
					}
					// Runs after the player check, so a sidekick tag always ends with the blue
					// colour.
					if (owner != null && owner.CompareTag(TagDictionary.PLAYER_SIDEKICK))
					{
						tracer.SetColor( new Color(0.25f, 0.25f, 1f, 0.4f));
					}
					
					// A parent flipped with negative X scale needs the tracer mirrored too.
					if (owner.parentInput != null)
					{
						if (owner.parentInput.transform.localScale.x < 0)
						{
							tracer.InvertScale = true;
						}
					}
				}
			}
			
			// there may be exceptions... like player sidenkick who has a different graphic style...
			if (owner.CompareTag(TagDictionary.PLAYER_SIDEKICK) && playerSidekickAnimator != null)
			{
				animator.runtimeAnimatorController = playerSidekickAnimator;
			}
		}
	}
	
	// cleanup callback from the event
	void OnDestroy()
	{
		// Only unsubscribe when RegisterWithOwner actually subscribed; owner may never have been
		// set otherwise.
		if (registered)
		{
			owner.OnAmmoChange -= UpdateAmmoCounter;
		}
	}
	
	// initial
	void Awake()
	{
		
		// counter display
		if (this.owner.weaponData != null)
		{
			// find a way to define ammo max (since 100% bullet ammo is not exactly half of a magnifier representation)
			int defaultMax = owner.weaponData.maxAmmo;
			ammoSprites = null;
			
			// first, see that we can go down from the max
			while ((ammoSprites == null || ammoSprites.Length==0) && defaultMax>=0)
			{
				string fullPath = AMMOCOUNTER_PATH + string.Format("{0}{1}{2}", AMMOCOUNTER_PREFIX, defaultMax, owner.CompareTag(TagDictionary.PLAYER_SIDEKICK)? AMMOCOUNTER_SIDEKICK_SUFFIX: string.Empty);
				ammoSprites = Resources.LoadAll<Sprite>(fullPath);
				defaultMax--;
			}
			
			// now go up in case the data is not consistent
			defaultMax = owner.weaponData.maxAmmo;
			while ((ammoSprites == null || ammoSprites.Length==0) && defaultMax<100)
			{
				string fullPath = AMMOCOUNTER_PATH + string.Format("{0}{1}{2}", AMMOCOUNTER_PREFIX, defaultMax, owner.CompareTag(TagDictionary.PLAYER_SIDEKICK)? AMMOCOUNTER_SIDEKICK_SUFFIX: string.Empty);
				ammoSprites = Resources.LoadAll<Sprite>(fullPath);
				defaultMax++;
			}
			
			animator.SetInteger( "AmmoCount",  owner.weaponData.maxAmmo);
			animator.SetInteger( "MaxAmmo",  owner.weaponData.maxAmmo);
			// Forces the first update to animate from the start rather than from a stale frame
			// index.
			currentAmmoCountSprite = -1;
			
			UpdateAmmoCounter( owner.weaponData.maxAmmo);
		}
		animator.SetBool( "GunDrawn",  true);
	}
	
	// update is called once per frame
	private void Update()
	{
		if (tracer != null && tracer.gameObject.activeSelf)
		{	
			if (owner.parentAnimator.GetCurrentAnimatorStateInfo( (int)AnimatorHashes.CarAnimator.Layers.Driver).shortNameHash == AnimatorHashes.CarAnimator.States.ShootLoop) // reloading anim
			{
				tracer.Alpha = 0f;
			}
			
			if (tracer.Alpha > 0)
			{
				// fire out!
				tracer.startPos = owner.transform.position + tracerOriginOffset;
				tracer.endPos = transform.position;
			}
			
			if (tracer.Alpha < 1f)
			{
				tracer.Alpha += Time.deltaTime * 1.5f;
			}
		}
	}
	
	/// <summary>
	/// Updates the ammo counter display
	/// </summary>
	/// <param name='ammoCount'>
	/// The amount of ammo available
	/// </param>
	private void UpdateAmmoCounter(int ammoCount)
	{	
		if (ammoCount > 0)
		{
			// interpolate beteween points
			// start counter at (ammoSprites.Length - 1) and go down from there
			
			int target = Mathf.Clamp(ammoSprites.Length - (ammoCount * FRAMES_PER_AMMO), 0, ammoSprites.Length - 1);
			
			// since this frame is multiple frames
			animator.SetTrigger( "Fire");
			
			// Coroutines cannot start on an inactive object, so the sprite is not animated while
			// hidden.
			if (gameObject.activeInHierarchy)
			{
				StartCoroutine( UpdateAmmoCounter_(target, Time.timeSinceLevelLoad));
			}
			
		}
		else
		{
			// Zero or negative ammo blanks the counter immediately with no animation.
			ammoCounter.sprite = null;
		}
		animator.SetInteger( "AmmoCount",  ammoCount);
	}
	
	private IEnumerator UpdateAmmoCounter_(int target, float updateRequestTime)
	{	
		// Each new request stamps its time; an older coroutine still running sees a newer stamp
		// and exits, so only the latest request drives the sprite.
		lastUpdateRequest = updateRequestTime;
		
		while ((currentAmmoCountSprite!=target) && (updateRequestTime>=lastUpdateRequest))
		{
			if (currentAmmoCountSprite < target)
			{
				yield return new WaitForSeconds( ammoFrameInterval);
				currentAmmoCountSprite++; 
			}
			else // if recharging
			{
				// in reload mode, the ammo counter will always go to the top position as fast as possible (given the constraints in ammoFrameInterval)
				yield return new WaitForSeconds( 0.5f/owner.weaponData.maxAmmo);
				// Snaps down to the previous multiple of three, moving one whole round per step;
				// e.g. frame 17 becomes 15 - 3 = 12.
				currentAmmoCountSprite = ((currentAmmoCountSprite/FRAMES_PER_AMMO)*FRAMES_PER_AMMO) - FRAMES_PER_AMMO; 
			}
			
			int spriteIndex = Mathf.Clamp(currentAmmoCountSprite, 0, ammoSprites.Length - 1);
			ammoCounter.sprite = ammoSprites[spriteIndex];
			// Storing the clamped value keeps the loop from running past the sheet ends when the
			// target is outside it.
			currentAmmoCountSprite = spriteIndex;
		} 
	}
	
	public void Hide(bool hide)
	{
		mainSprite.enabled = !hide;
		ammoCounter.color = new Color(1f, 1f, 1f, hide?0:1);
		
		this.enabled = !hide;
	}
	
	public void ReInitialize()
	{
		// Reruns the sprite lookup and counter reset, e.g. after owner or weapon data change.
		Awake();
		
	}
}
