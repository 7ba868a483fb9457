/*
 * Spawns copies of an obstacle prefab at its own position from a car-driven emitter. In the editor
 * it only previews the prefab's sprite. In play mode it removes that preview and aims its CarInput
 * at the player. Once its rigidbody is simulated and startDelay has passed, it spawns every
 * spawnDelay seconds until spawnCount reaches zero. It deactivates itself when it enters the
 * camera view with destroyWhenInScreen set, or when it passes half the street width on the exit
 * side.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(CarInput))]
[ExecuteInEditMode]
public class StreetObstacleSpawner : MonoBehaviour 
{
    public StreetObstacle spawnedObstaclePrefab;
    public int spawnCount = 1000;
    public float playerAlignSpeed;
    public float startDelay;
    public float spawnDelay;
    public bool destroyWhenInScreen = true;
    public bool flip;

    private CarSceneRenderer carEngine;
    private Rigidbody2D rigidBody;
    private float movingTime;
    private float spawnTimer;

    public Action<StreetObstacle> OnSpawn;

    void Start() 
	{
        // Edit-mode runs skip this, so carEngine and rigidBody stay null there; the isPlaying
        // checks in Update guard against that.
        if (Application.isPlaying)
        {
            Destroy(GetComponent<SpriteRenderer>());
            carEngine = FindObjectOfType<CarSceneRenderer>();
            GetComponent<CarInput>().targetCar = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<CarInput>();
            rigidBody = GetComponent<Rigidbody2D>();
        }
    }

    void Update()
    {
        // Editor preview: borrows the prefab's sprite when none is set.
        if (!Application.isPlaying && GetComponent<SpriteRenderer>().sprite == null)
        {
            GetComponent<SpriteRenderer>().sprite = spawnedObstaclePrefab.GetComponent<SpriteRenderer>().sprite;
        }

        bool insideScreen = false;
        if (destroyWhenInScreen && Application.isPlaying)
        {
            Bounds bounds = GraphicsHelper.OrthographicBounds(Camera.main);
            insideScreen = bounds.Contains(new Vector3(transform.position.x, transform.position.y, Camera.main.transform.position.z));
        }

        if (insideScreen ||
            (carEngine != null && carEngine.rollingDirection == CarSceneRenderer.Direction.Left && this.transform.position.x > carEngine.street.transform.localScale.x * 0.5f) ||
            (carEngine != null && carEngine.rollingDirection == CarSceneRenderer.Direction.Right && this.transform.position.x < -carEngine.street.transform.localScale.x * 0.5f))
        {
            gameObject.SetActive(false);
        }

        if (Application.isPlaying && rigidBody.simulated)
        {
            movingTime += Time.deltaTime;

            if (movingTime >= startDelay && spawnCount > 0)
            {
                if (spawnTimer <= 0f)
                {
                    Spawn();
                    // Adds deltaTime because the next line subtracts it, and adds the non-positive
                    // leftover so any overshoot carries over. With spawnDelay 1 and the timer at
                    // -0.02, the next wait is 0.98 s.
                    spawnTimer = (spawnDelay + spawnTimer) + Time.deltaTime;
                }
                
                spawnTimer -= Time.deltaTime;
            }
        }
    }

    public void Spawn()
    {
        var o = (Instantiate(spawnedObstaclePrefab.gameObject, transform.position, Quaternion.identity) as GameObject).GetComponent<StreetObstacle>();
        // Parents the obstacle to the spawner's parent, not the spawner, so it does not follow the
        // spawner's transform and is not deactivated along with it.
        o.transform.SetParent(transform.parent);
        // Flipping sets the scale to (-1, 1, 1), replacing any scale from the prefab.
        if (flip) o.transform.localScale = new Vector3(-1, 1, 1);
        if (OnSpawn != null) OnSpawn(o);
        // Also decrements on direct calls, so a manual Spawn uses up the count too.
        spawnCount--;
    }
}
