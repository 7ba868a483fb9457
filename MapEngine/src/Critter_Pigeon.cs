/*
 * Makes a pigeon fly off screen and then destroy itself, either when something other than a pigeon
 * enters its trigger or when a shot is fired while it is on camera. Start subscribes HeardShot to
 * the bullet manager's OnShoot event, and OnDestroy or the start of a flight removes it again.
 * Both causes lead into the FlyAway_ coroutine, and the flewAway flag lets a pigeon fly only once.
 * The trigger path also starts FlyAway_ on nearby pigeons, so a whole group scatters together.
 */
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(MapObjectBehaviour))]
public class Critter_Pigeon : MonoBehaviour
{
    /// <summary>
    /// Units per second along the clamped flight direction, varied by up to 5 percent per flight;
    /// it is also the rate per second at which the height offset climbs.
    /// </summary>
    public float flySpeed = 1f;
    /// <summary>
    /// Height offset at which climbing stops; the last frame's step can overshoot it slightly.
    /// </summary>
    public float flyElevation = 2.5f;
    private Animator animator;
    /// <summary>
    /// Set on the first FlyAway_ call, so later calls from triggers, shots or neighbours do
    /// nothing.
    /// </summary>
    private bool flewAway;

    private void Start()
    {
        animator = GetComponent<Animator>();
        if (SingletonMonoBehaviour<BulletManager>.instance != null)
        {
            SingletonMonoBehaviour<BulletManager>.instance.OnShoot += HeardShot;
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other.GetComponent<Critter_Pigeon>() == null)
        {
            // Flees directly away from the intruder. StartCoroutine runs FlyAway_ up to its first
            // yield at once, so flewAway is already set when the search below finds this same
            // pigeon at distance zero, and that call does nothing.
            StartCoroutine(FlyAway_(((Vector2)transform.position - (Vector2)other.transform.position).normalized));
            GameObject[] pigeons = GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CRITTER);
            foreach (GameObject p in pigeons)
            {
                Critter_Pigeon pigeon = p.GetComponent<Critter_Pigeon>();
                if (pigeon != null)
                {
                    Vector2 d = p.transform.position - transform.position;
                    // A neighbour within twice this pigeon's trigger radius flees along the line
                    // from this pigeon to it.
                    if (d.magnitude < GetComponent<CircleCollider2D>().radius * 2f)
                    {
                        pigeon.StartCoroutine(pigeon.FlyAway_(d.normalized));
                    }
                }
            }
        }
    }

    private void HeardShot(GameObject shootingObject)
    {
        // Only pigeons inside the main camera's view react, and they flee away from the shooter.
        if (GraphicsHelper.OrthographicBounds(Camera.main).Contains((Vector2)transform.position))
        {
            StartCoroutine(FlyAway_(((Vector2)transform.position - (Vector2)shootingObject.transform.position).normalized));
        }
    }

    private void OnDestroy()
    {
        if (SingletonMonoBehaviour<BulletManager>.instance != null)
        {
            SingletonMonoBehaviour<BulletManager>.instance.OnShoot -= HeardShot;
        }
    }

    public IEnumerator FlyAway_(Vector2 direction)
    {
        if (!flewAway)
        {
            // Disabling the collider stops further trigger entries during the flight.
            GetComponent<Collider2D>().enabled = false;
            animator.SetBool("Fly", true);
            flewAway = true;
            if (SingletonMonoBehaviour<BulletManager>.instance != null)
            {
                SingletonMonoBehaviour<BulletManager>.instance.OnShoot -= HeardShot;
            }

            bool insideView = true;

            Bounds spriteBounds = GetComponent<SpriteRenderer>().bounds;
            float screenAspect = (float)Camera.main.pixelWidth / (float)Camera.main.pixelHeight;
            float cameraHeight = Camera.main.orthographicSize;
            float cameraWidth = cameraHeight * screenAspect;
            float elevation = 0f;

            MapObjectBehaviour mapObjBehaviour = GetComponent<MapObjectBehaviour>();

            // Clamps the direction so the flight always drifts sideways and moderately up or down:
            // |x| is at least 0.5 and |y| stays between 0.25 and 0.55. For example (0.1, -0.99)
            // becomes (0.5, -0.55); since Mathf.Sign(0) is 1, a zero component becomes positive.
            if (Mathf.Abs(direction.x) < 0.5f)
            {
                direction.x = 0.5f * Mathf.Sign(direction.x);
            }
            if (Mathf.Abs(direction.y) < 0.25f)
            {
                direction.y = 0.25f * Mathf.Sign(direction.y);
            }
            else if (Mathf.Abs(direction.y) > 0.55f)
            {
                direction.y = 0.55f * Mathf.Sign(direction.y);
            }

            // Mirrors the sprite so it faces the direction of travel.
            if (direction.x * transform.localScale.x < 0)
            {
                transform.localScale = new Vector3(transform.localScale.x * -1f, transform.localScale.y, transform.localScale.z);
            }

            float speed = flySpeed + Random.Range(-flySpeed * 0.05f, flySpeed * 0.05f);

            while (insideView)
            {
                // Camera extents are measured once before the loop. The pigeon counts as gone when
                // it is more than one sprite size past any view edge; it then moves one more frame
                // and is destroyed.
                if (transform.position.x + spriteBounds.size.x < Camera.main.transform.position.x - cameraWidth ||
                    transform.position.x - spriteBounds.size.x > Camera.main.transform.position.x + cameraWidth ||
                    transform.position.y - spriteBounds.size.y > Camera.main.transform.position.y + cameraHeight ||
                    transform.position.y + spriteBounds.size.y < Camera.main.transform.position.y - cameraHeight)
                {
                    insideView = false;
                }

                if (elevation < flyElevation)
                {
                    elevation += Time.deltaTime * flySpeed;
                }

                transform.Translate(direction * Time.deltaTime * (speed));
                mapObjBehaviour.heightOffset = elevation;
                yield return null;
            }

            Destroy(gameObject);
        }
    }
}
