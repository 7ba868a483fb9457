/*
 * Pooled projectile that Fire places, aims and times. Update translates it by velocity in local
 * space each frame and calls DestroyPooled once its lifetime drops below zero.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Globals;

public class Bullet : PooledObject {

	public Vector3 velocity;
	float timer_life;

	void Update () {
		
		transform.Translate (velocity * Time.deltaTime);
		timer_life -= Time.deltaTime;
		if (timer_life < 0.0f) {
			DestroyPooled();
		}
	}

	public void Fire (Vector3 startingPos, Vector3 velocity, float timeToLive, Collider2D firingCollider = null) {

        transform.position = startingPos;

		this.velocity = velocity;
		timer_life = timeToLive;

		if(firingCollider != null)
			Physics2D.IgnoreCollision (firingCollider, GetComponent<Collider2D>());
	}

	public Ray2D GetRay()
	{
		return new Ray2D (transform.position, velocity.normalized);
	}

    /// <summary>
    /// Waits while the bullet stays active and the character keeps ducking, then restores collision
    /// with the character only if ducking has ended.
    /// </summary>
    IEnumerator CheckCharacterCoverState(CharacterInput character)
    {
        while (gameObject.activeSelf && character.IsDucking) { yield return null; }

        if (!character.IsDucking)
            Physics2D.IgnoreCollision(GetComponent<Collider2D>(), character.GetComponent<Collider2D>(), false);
    }

	void OnDrawGizmos()
	{
		if(SingletonMonoBehaviour<BulletManager>.instance.drawBulletGizmos)
			Gizmos.DrawRay(GetRay().origin, GetRay().direction);
	}
}
