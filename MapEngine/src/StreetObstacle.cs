/*
 * Moves a collidable street object with the scroll at the same world speed as the renderer's
 * props, using the renderer's speed, direction and pixels per unit. When hit, through Hit or a
 * trigger entry, it can spawn a destruction effect that then follows it. It can also disable its
 * collider, fire animator one-shots and play its sound emitter. Past half the street width on the
 * exit side its collider turns off, and past the full width the object is deactivated.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class StreetObstacle : MonoBehaviour 
{
    public const int DEFAULT_ANIMATION_INDEX_IDLE = 1;

    public CarSceneRenderer carEngine;
    public bool destroyable = false;
    public SpriteFX.FXType destructionEffect;
    public bool damagesCars = true;
    public bool playIdleAnimation = true;

    private Transform anchoredEffect;

    void Start() 
	{
		// Falls back to a renderer found in the scene; Update reads it every frame, so one must
		// exist.
		if (carEngine == null)
		{
			carEngine = FindObjectOfType<CarSceneRenderer>();
		}

        if (playIdleAnimation && GetComponent<Animator>() != null)
        {
            GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, DEFAULT_ANIMATION_INDEX_IDLE);
        }
    }

    public void Hit(CarInput collidingVehicle)
    {
        // Only destroyable obstacles spawn the effect and lose their collider, so other obstacles
        // can be hit again and again.
        if (destroyable)
        {
            if (destructionEffect != SpriteFX.FXType.None)
            {
                anchoredEffect = SpriteFX.SpawnEffect(destructionEffect, gameObject, this.transform.position).transform;
            }
            GetComponent<Collider2D>().enabled = false;
        }

        if (GetComponent<Animator>() != null && GetComponent<Animator>().runtimeAnimatorController != null)
        {
            // PermanentOneShot tells the animator whether this one-shot is final for the obstacle.
            GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, destroyable);
            GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        }

        if (GetComponent<FMODUnity.StudioEventEmitter>() != null && GetComponent<FMODUnity.StudioEventEmitter>().enabled)
        {
            GetComponent<FMODUnity.StudioEventEmitter>().Play();
        }
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        // Reacts only when its own collider is a trigger.
        if (GetComponent<Collider2D>().isTrigger)
        {
            Hit(other.GetComponent<CarInput>());
        }
    }
	
    void Update ()
	{
        // World units this frame: pixels per second over pixels per unit, toward +x when rolling
        // Left and toward -x when rolling Right.
        float deltaDeslocamento = (carEngine.rollingSpeed + carEngine.rollingSpeedDelta) * Time.deltaTime * (carEngine.rollingDirection == CarSceneRenderer.Direction.Left ? 1 : -1) / Globals.Globals.DEFAULT_PPU;
        this.transform.Translate(new Vector3(deltaDeslocamento, 0f, 0f));

        // Half the street width is the view edge once SetupScreen has sized the camera. Beyond it
        // the collider is disabled, and beyond a full width the object is deactivated.
        if (carEngine.rollingDirection == CarSceneRenderer.Direction.Left && this.transform.position.x > carEngine.street.transform.localScale.x * 0.5f)
        {
            if (this.transform.position.x > carEngine.street.transform.localScale.x)
            {
                gameObject.SetActive(false);
            }
            GetComponent<Collider2D>().enabled = false;
        }
        else if (carEngine.rollingDirection == CarSceneRenderer.Direction.Right && this.transform.position.x < -carEngine.street.transform.localScale.x * 0.5f)
        {
            if (this.transform.position.x < -carEngine.street.transform.localScale.x)
            {
                gameObject.SetActive(false);
            }
            GetComponent<Collider2D>().enabled = false;
        }

        if (anchoredEffect != null)
        {
            // Keeps the spawned effect on the obstacle's position while keeping the effect's own
            // depth.
            anchoredEffect.transform.position = new Vector3(this.transform.position.x, this.transform.position.y, anchoredEffect.position.z);
        }
    }

    /// <summary>
    /// Returns false when no Animator is attached, so callers can tell whether the value was
    /// applied.
    /// </summary>
    public bool SetAnimatorParameter(string parameter, float value)
    {
        if (GetComponent<Animator>() != null)
        {
            GetComponent<Animator>().SetFloat(parameter, value);
            return true;
        }
        return false;
    }

    public bool SetAnimatorParameter(string parameter, int value)
    {
        if (GetComponent<Animator>() != null)
        {
            GetComponent<Animator>().SetInteger(parameter, value);
            return true;
        }
        return false;
    }
}
