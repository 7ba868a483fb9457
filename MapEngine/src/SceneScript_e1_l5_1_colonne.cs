/*
 * Runs a scripted descent in which two trams roll downward side by side and the top edge of the
 * playable bounds creeps down behind the player. Once setup has collected the trams and their
 * pilot characters, Start launches three coroutines: one per tram, each given its partner so the
 * two can pace each other, plus one for the camera bound. Both kinds of push stay idle until the
 * player's foot drops a set distance below the top of the background image. Pilot hit events slow
 * the struck tram, and its pusher coroutine recovers the speed over time.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Object = UnityEngine.Object;

public class SceneScript_e1_l5_1_colonne : SceneScript
{
	private const float CAMERA_PUSH_SPEED = 0.30f;
	private const float CAMERA_PUSH_ACTIVATION_DISTANCE = 2f;

	private const float TRAM_PUSH_SPEED = 1.42f;
	private const float TRAM_MINIMUM_SPEED = 0.52f;
	private const float TRAM_HIT_SPEED_PENALTY = 0.45f;
	private const float TRAM_HIT_SPEED_RECOVER = 0.32f;
	private const float TRAM_ACTIVATION_DISTANCE = 3f;

	private VehicleInput[] trams = new VehicleInput[2];
	private GameCharacter[] dummyCharacters = new GameCharacter[2];

	private System.Collections.IEnumerator Start()
	{
		yield return BaseInitialize(Globals.SceneType.FootScene);
		StartCoroutine(TramPush(trams[0], trams[1]));
		StartCoroutine(TramPush(trams[1], trams[0]));
		StartCoroutine(CameraPush());
	}

	protected override System.Collections.IEnumerator InitialSetup()
	{
		FindObjectsByName(new string[] {"tram_L", "tram_R"});
		trams[0] = scriptedObjects["tram_L"].GetComponent<VehicleInput>();
		trams[1] = scriptedObjects["tram_R"].GetComponent<VehicleInput>();
		// Enemies and both tram feet ignore this top bound, so the bound can slide down over them
		// without pushing them or blocking them.
		Collider2D topBound = mapEngine.backgroundBounds.transform.Find("Bound_T").GetComponent<Collider2D>();
		foreach (GameObject obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
		{
			GameCharacter curCharacter = obj.GetComponent<GameCharacter>();
			if (curCharacter != null)
			{
				var characterInput = curCharacter.CharacterInput;
				characterInput.IgnoreCollision(topBound, true);
			}
		}

		for (int i = 0; i < 2; i++)
		{
			Physics2D.IgnoreCollision(trams[i].footCollider, topBound);
			GameCharacter tramCharacter = trams[i].transform.GetComponentInChildren<GameCharacter>();
			dummyCharacters[i] = tramCharacter;
			// Pilots are invulnerable, so a hit only costs speed through TramHit.
			tramCharacter.Health.Invulnerable = true;
			if (i == 0)
				tramCharacter.OnPlayerHit += TramHit_left;
			else
				tramCharacter.OnPlayerHit += TramHit_right;
		}

		// Stops the two side-by-side trams from colliding with each other.
		Physics2D.IgnoreCollision(trams[0].footCollider, trams[1].footCollider);
		yield return null;
	}

	private System.Collections.IEnumerator CameraPush()
	{
		while (playerCharacter.CharacterInput.FootPosition.y > mapEngine.backgroundImage.bounds.max.y - CAMERA_PUSH_ACTIVATION_DISTANCE)
			yield return null;
		// Runs until the top bound is 2.5 camera half-heights above the image bottom, which leaves
		// a final area the height of 1.25 screens.
		while (mapEngine.backgroundBounds.bounds.max.y > mapEngine.backgroundImage.bounds.min.y + mapEngine.MapCamera.orthographicSize * 2.5f)
		{
			// The edge only moves while it sits more than two foot radii above the player, so it
			// never closes onto them; at 60 fps it drops about 0.005 units per frame.
			if (mapEngine.backgroundBounds.bounds.max.y > playerCharacter.CharacterInput.FootPosition.y + playerCharacter.CharacterInput.FootRadius * 2f)
				mapEngine.ChangeBorderBoundsBySides(mapEngine.backgroundBounds.bounds.min.x, mapEngine.backgroundBounds.bounds.max.x, mapEngine.backgroundBounds.bounds.max.y - Time.deltaTime * CAMERA_PUSH_SPEED, mapEngine.backgroundBounds.bounds.min.y);
			yield return null;
		}
	}

	private System.Collections.IEnumerator TramPush(VehicleInput tram, VehicleInput otherTram)
	{
		while (playerCharacter.CharacterInput.FootPosition.y > mapEngine.backgroundImage.bounds.max.y - TRAM_ACTIVATION_DISTANCE)
			yield return null;
		tram.speed = TRAM_PUSH_SPEED;
		while (gameObject.activeSelf && tram.footCollider.bounds.min.y > mapEngine.backgroundImage.bounds.min.y + mapEngine.MapCamera.orthographicSize * 2.5f)
		{
			// Eases back up after a hit: from the 0.52 floor it takes about 2.8 s at 0.32/s to
			// reach 1.42.
			if (tram.speed < TRAM_PUSH_SPEED)
			{
				tram.speed += TRAM_HIT_SPEED_RECOVER * Time.deltaTime;
				if (tram.speed > TRAM_PUSH_SPEED)
					tram.speed = TRAM_PUSH_SPEED;
			}
			// Brakes at 0.64/s when this tram is more than half a collider ahead of its partner,
			// or when its bottom is over 0.5 below the player's foot; the next branch lets a tram
			// that trails by more than 1 unit speed up to 2.84.
			if (tram.footCollider.bounds.center.y < otherTram.footCollider.bounds.min.y || tram.footCollider.bounds.min.y < playerCharacter.CharacterInput.FootPosition.y - 0.5f)
			{
				tram.speed -= 0.64f * Time.deltaTime;
				if (tram.speed < 0f)
					tram.speed = 0f;
			}
			else if (tram.footCollider.bounds.min.y > otherTram.footCollider.bounds.min.y + 1f)
			{
				tram.speed += 0.64f * Time.deltaTime;
				if (tram.speed > TRAM_PUSH_SPEED * 2f)
					tram.speed = TRAM_PUSH_SPEED * 2f;
			}
			else if (tram.speed > TRAM_PUSH_SPEED)
			{
				tram.speed -= TRAM_HIT_SPEED_RECOVER * Time.deltaTime;
				if (tram.speed < TRAM_PUSH_SPEED)
					tram.speed = TRAM_PUSH_SPEED;
			}
			tram.currentAxis = Vector2.down;
			tram.currentMode = VehicleInput.ControllerMode.StraightMove;
			yield return null;
		}
		while (tram.speed > 0f)
		{
			// A tram still above cruising speed brakes twice as fast.
			tram.speed -= Time.deltaTime * ((tram.speed > TRAM_PUSH_SPEED) ? 2 : 1);
			yield return null;
		}
		FMODUnity.StudioEventEmitter soundEmitter = tram.GetComponent<FMODUnity.StudioEventEmitter>();
		if (soundEmitter != null)
			soundEmitter.Stop();
		tram.speed = 0f;
		tram.currentAxis = Vector2.zero;
		tram.currentMode = VehicleInput.ControllerMode.Idle;
		yield break;
	}

	private void TramHit_left()
	{
		TramHit(0);
	}

	private void TramHit_right()
	{
		TramHit(1);
	}

	private void TramHit(int index)
	{
		// An existing blood spray owned by the pilot is swapped for a bullet-hit effect and a
		// ricochet sound.
		PooledObject pilotHit = SpriteFX.GetPool(SpriteFX.FXType.HitEffect_BloodSpray).GetObjectByOwner(dummyCharacters[index].gameObject);
		if (pilotHit != null)
		{
			pilotHit.DestroyPooled();
			SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BulletHit, dummyCharacters[index].gameObject, pilotHit.transform.position, 2f);
			AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_FX_BULLETRICOCHET, pilotHit.transform.position);

			// Range picks an integer from 0 to 9, so glass, debris and metal each get a 10%
			// chance, and 70% of hits add nothing extra.
			switch (UnityEngine.Random.Range(0, 10))
			{
				case 0:
					SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_GlassParticles, dummyCharacters[index].gameObject, pilotHit.transform.position, 3f);
					AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_GLASS_BREAK, pilotHit.transform.position);
					break;
				case 1:
					SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_TramDebries, dummyCharacters[index].gameObject, pilotHit.transform.position + Vector3.down * 1.3f, 0f);
					break;
				case 2:
					SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_MetalPlates, dummyCharacters[index].gameObject, pilotHit.transform.position + Vector3.down * 1.25f, -2f);
					break;
			}
		}
		// Example: 1.42 drops to 0.97, then 0.52, and a third hit would give 0.07, which is
		// clamped back to 0.52.
		trams[index].speed -= TRAM_HIT_SPEED_PENALTY;
		if (trams[index].speed < TRAM_MINIMUM_SPEED)
			trams[index].speed = TRAM_MINIMUM_SPEED;
	}

	[System.Diagnostics.DebuggerHiddenAttribute()]
	private System.Collections.IEnumerator BaseInitialize(Globals.SceneType sceneType)
	{
        return base.Initialize(sceneType);
	}
}
