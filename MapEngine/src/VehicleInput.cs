using System.Collections;
using FMODUnity;
using UnityEngine;

/// <summary>
/// A vehicle on a foot map (car, van, tram, metro wagon, bike, boat). It has no driver logic of
/// its own: spawners and scene scripts steer it through currentAxis and speed, and it drives its
/// rigidbody along them while enabled.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class VehicleInput : MonoBehaviour
{
    /// <summary>
    /// Both modes drive along currentAxis at speed. StraightMove marks a vehicle on its run, Idle
    /// one held or moved by hand by a script (scripts test the mode to tell them apart); a script
    /// stopping a vehicle sets Idle with a zero axis. On its run with no axis set, a vehicle
    /// drives straight ahead (its right), as the scripts that start one with a speed alone expect.
    /// </summary>
    public enum ControllerMode
    {
        Idle,
        StraightMove
    }

    public ControllerMode currentMode = ControllerMode.StraightMove;

    /// <summary>
    /// Direction and throttle: the velocity is currentAxis * speed, so (0.5, 0) drives right at
    /// half speed. Set by the spawner from its angle.
    /// </summary>
    public Vector2 currentAxis;

    /// <summary>
    /// Units per second at full throttle; negative drives backwards.
    /// </summary>
    public float speed;

    public Collider2D footCollider;
    public SpriteRenderer renderer_body;
    public GameObject doorFront;

    // Characters riding the vehicle; they spawn as its children
    public CharacterSpawner[] passengerSpawners;

    /// <summary>
    /// Raised with the other object whenever the vehicle touches something, collider or trigger.
    /// </summary>
    public System.Action<GameObject> OnCollision;

    private Rigidbody2D rigidBody;

    private void Awake()
    {
        rigidBody = GetComponent<Rigidbody2D>();

        if (passengerSpawners != null)
        {
            foreach (CharacterSpawner cs in passengerSpawners)
            {
                if (cs == null) continue;
                cs.OnSpawn += (GameCharacter character) =>
                {
                    // Passengers ride kinematically and ignore the vehicle's foot collider, so
                    // they don't push it.
                    character.GetComponent<Rigidbody2D>().isKinematic = true;
                    if (footCollider != null)
                    {
                        Physics2D.IgnoreCollision(character.GetComponent<CircleCollider2D>(), footCollider);
                    }
                };
            }
        }
    }

    /// <summary>
    /// Removes the vehicle once it has driven off the map: the first frame on its run that its body, which was
    /// on the map, lies wholly outside it. Scripts that take a vehicle over stop this with StopAllCoroutines.
    /// </summary>
    private IEnumerator Start()
    {
        MapRenderer map = FindObjectOfType<MapRenderer>();
        bool entered = false;
        while (map != null && map.backgroundBounds != null)
        {
            Bounds body = renderer_body != null ? renderer_body.bounds : new Bounds(transform.position, Vector3.zero);
            Bounds area = map.backgroundBounds.bounds;
            bool onMap = body.max.x > area.min.x && body.min.x < area.max.x && body.max.y > area.min.y && body.min.y < area.max.y;
            if (entered && !onMap && currentMode == ControllerMode.StraightMove)
            {
                Destroy(gameObject);
                yield break;
            }
            entered |= onMap;
            yield return null;
        }
    }

    private void Update()
    {
        Vector2 direction = currentMode == ControllerMode.StraightMove && currentAxis == Vector2.zero ? (Vector2)(transform.rotation * Vector3.right) : currentAxis;
        rigidBody.velocity = direction * speed;
    }

    private void OnCollisionEnter2D(Collision2D coll)
    {
        if (OnCollision != null)
        {
            OnCollision(coll.gameObject);
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (OnCollision != null)
        {
            OnCollision(other.gameObject);
        }
    }

    /// <summary>
    /// The engine sound emitter on the vehicle, or null.
    /// </summary>
    public StudioEventEmitter GetSoundEmitter()
    {
        return GetComponent<StudioEventEmitter>();
    }

    public void StopSoundEmitter()
    {
        StudioEventEmitter emitter = GetSoundEmitter();
        if (emitter != null)
        {
            emitter.Stop();
        }
    }
}
