/*
 * Ties a rat to the bullet manager's OnShoot event for as long as the rat exists. Start subscribes
 * HeardShot when a BulletManager instance is present, and OnDestroy unsubscribes it. HeardShot
 * checks whether the rat is inside the main camera's orthographic bounds.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(MapObjectBehaviour))]
public class Critter_Rat : MonoBehaviour
{
    private void Start()
    {
        if (SingletonMonoBehaviour<BulletManager>.instance != null)
        {
            SingletonMonoBehaviour<BulletManager>.instance.OnShoot += HeardShot;
        }
    }

    private void OnDestroy()
    {
        if (SingletonMonoBehaviour<BulletManager>.instance != null)
        {
            SingletonMonoBehaviour<BulletManager>.instance.OnShoot -= HeardShot;
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other.GetComponent<Critter_Rat>() == null)
        {
        }
    }

    private void HeardShot(GameObject shootingObject)
    {
        if (GraphicsHelper.OrthographicBounds(Camera.main).Contains((Vector2)transform.position))
        {
        }
    }
}
