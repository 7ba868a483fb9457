/*
 * A 2D light that hands out shadow angles to shadow casters. Spot lights get a trigger circle in
 * Start; when a dynamic light's trigger meets a caster, RegisterCaster decides which light owns it
 * and CalculateAngleNormalized gives the caster its shadow direction in degrees. Switch and
 * SetIntensity are driven from outside, and switching off releases every registered caster.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using MapEngine.Serialization;

[MapSerialization(MapSerialization.MapSerializationType.LightSource)]
public class LightSource : MonoBehaviour
{
	public enum SourceType
	{
		Off, Ambient, Spot, Directional, VehicleHeadlight, BackgroundDecoration
	}
	
	
	public float radiusModifier = 1;
	public SourceType lightType;
	public float angleDirection;
	public bool dynamic;

	//collider for trigger events over shadow casters
	Collider2D collider;
	List<ShadowCaster> registeredShadowCasters = new List<ShadowCaster>();
	
	public float Radius
	{
		get;
		private set;
	}
	
	private SpriteRenderer spriteRenderer;
	
	public Bounds cubicProjection = new Bounds();
	
	void Awake()
	{	
		spriteRenderer = GetComponent<SpriteRenderer>();
		// This writes to sharedMaterial, so the queue change reaches every renderer using that
		// material.
		if(spriteRenderer.sharedMaterial.renderQueue != 1500)
			spriteRenderer.sharedMaterial.renderQueue = 1500;
	}
	
	void Start ()
	{
		switch (lightType)
		{
		case SourceType.Spot:
			// Radius is the larger sprite half-extent times radiusModifier, e.g. extents (2, 3)
			// with modifier 1.5 give 4.5; other light types keep Radius at 0 and get no collider
			// here.
			Radius = Mathf.Max(GetComponent<SpriteRenderer>().bounds.extents.x, GetComponent<SpriteRenderer>().bounds.extents.y) * radiusModifier ;
			
			collider = gameObject.AddComponent<CircleCollider2D>();
			((CircleCollider2D)collider).radius = Radius;
			collider.isTrigger = true;
			// Unity sends 2D trigger messages only when a Rigidbody2D is involved; gravityScale 0
			// keeps the light from falling.
			Rigidbody2D rightBody = gameObject.AddComponent<Rigidbody2D>();
			rightBody.gravityScale = 0;
			rightBody.isKinematic = false;
			break;
		default:
			break;
		}
	}

	/// <summary>
	/// Returns true only if the caster gets registered by this call; a caster already in the list
	/// returns false. A caster owned by another light moves here only when this light is as close
	/// or closer (ties go to this light), measured from its linked foot area centre if present,
	/// else its transform; onlyIfClosest false skips that test.
	/// </summary>
	public bool RegisterCaster(ObjectShadowCaster shadowCaster, bool onlyIfClosest = true)
	{
		if(!registeredShadowCasters.Contains(shadowCaster))
		{
			bool register = true;
			if(shadowCaster.RegisteredLightSources != null){
				register = false;
				//Calculate the distances with the two sources
				float distanceToRegisteredLightSource = 
					((Vector2)shadowCaster.RegisteredLightSources.transform.position -
					 (Vector2)(shadowCaster.linkedObject != null && shadowCaster.linkedObject.footArea != null ?
					           shadowCaster.linkedObject.footArea.bounds.center :
					           shadowCaster.transform.position)).magnitude;
				
				float distanceToThisLightSource = 
					((Vector2)transform.position -
					 (Vector2)(shadowCaster.linkedObject != null && shadowCaster.linkedObject.footArea != null ?
					           shadowCaster.linkedObject.footArea.bounds.center :
					           shadowCaster.transform.position)).magnitude;
				
				if(distanceToThisLightSource <= distanceToRegisteredLightSource)
					register = true;
			}
			
			if(register || onlyIfClosest == false)
			{
				registeredShadowCasters.Add(shadowCaster);
				shadowCaster.RegisterLightSource(this);
				return true;
			}
		}
		return false;
	}
	
	public void RemoveCaster(ShadowCaster shadowCaster)
	{
		registeredShadowCasters.Remove(shadowCaster);
	}
	
	/// <summary>
	/// Result is in radians, measured as π/2 minus atan2, so a caster right of the light gives π/2
	/// (90°), above gives 0, below gives π (180°) and left gives -π/2.
	/// </summary>
	public float CalculateAngle(Vector2 position)
	{
		if(lightType == SourceType.Directional)
		{
			// A zero angleDirection means the light's own z rotation sets the direction; otherwise
			// angleDirection is read in degrees.
			if(angleDirection == 0)
				return 1.5708f - transform.rotation.eulerAngles.z * Mathf.Deg2Rad;
			else	return angleDirection * Mathf.Deg2Rad;
		}
		
		if(lightType == SourceType.VehicleHeadlight)
		{
			// The origin is shifted by cubicProjection's centre, its x mirrored by the sign of the
			// parent's x scale, and the angle is clamped to within π/2 of angleDirection; this
			// needs a parent transform.
			Vector2 vectorToShadowCaster = position - ((Vector2)transform.position +
			                                           new Vector2(cubicProjection.center.x * Mathf.Sign(transform.parent.localScale.x), cubicProjection.center.y));
			float angleRadian = angleDirection * Mathf.Deg2Rad;
			float angle = Mathf.Clamp(Mathf.Atan2(vectorToShadowCaster.y, vectorToShadowCaster.x), angleRadian - 1.5708f, angleRadian + 1.5708f);
			
			return 1.5708f - angle;
		}
		
		Vector2 vectorToShadowCaster2 = position - (Vector2)transform.position;
		if( cubicProjection.size.x > 0 && cubicProjection.size.y > 0)
		{
			// Each value is the gap from the box edge along one axis, negative when the position
			// lies inside the box's span on that axis; outside both spans the code falls through
			// to the plain atan2 angle.
			float distanceSqr = Mathf.Abs(position.x - (transform.position.x + cubicProjection.center.x)) - cubicProjection.extents.x;
			float distanceSqr2 = Mathf.Abs(position.y - (transform.position.y + cubicProjection.center.y)) - cubicProjection.extents.y;
			// Inside the vertical span the angle snaps to π/2 for casters on the right (Sign(0)
			// counts as right) or 3π/2 on the left, plus angleDirection mirrored by the light's x
			// scale.
			if(distanceSqr2 < 0f)
				return Mathf.PI * 0.5f - (-1.0f + Mathf.Sign(vectorToShadowCaster2.x)) * Mathf.PI * 0.5f + angleDirection * Mathf.Sign(transform.localScale.x) * Mathf.Deg2Rad;
			
			// Inside the horizontal span it snaps to 0 above or π below, with the same offset.
			if(distanceSqr < 0f)
				return 0 - (-1.0f + Mathf.Sign(vectorToShadowCaster2.y)) * Mathf.PI * 0.5f + angleDirection * Mathf.Sign(transform.localScale.x) * Mathf.Deg2Rad;
		}

		return 1.5708f - Mathf.Atan2(vectorToShadowCaster2.y, vectorToShadowCaster2.x);
	}
	
	public float CalculateAngleNormalized(Vector2 position)
	{
		float angle = CalculateAngle(position) * Mathf.Rad2Deg;
		// One 360 is added to negative angles, e.g. -90 becomes 270.
		if(angle < 0 )
			angle = 360 + angle;
		return angle;
	}
	
	void OnDrawGizmosSelected()
	{
		Gizmos.DrawWireCube(transform.position + cubicProjection.center, cubicProjection.size);
	}

	#region SWITCHING
	public void Switch(bool on)
	{
		this.enabled = on;
		
		if(GetComponent<Collider2D>() != null) GetComponent<Collider2D>().enabled = on;
		if(spriteRenderer != null) spriteRenderer.enabled = on;

		if(!on)
		{
			// Each caster is disabled and detached from this light.
			for(int i=registeredShadowCasters.Count - 1; i>=0; i--)
			{
				registeredShadowCasters[i].SwitchEnabled(false);
				registeredShadowCasters[i].RegisterLightSource(null);
			}
		}
	}
	
	public void SetIntensity(float intensity)
	{
		if(spriteRenderer != null)
			spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g,spriteRenderer.color.b, intensity);
	}
	#endregion
	#region TRIGGER

	void OnTriggerEnter2D (Collider2D collider)
	{
		// Only dynamic lights react to trigger contacts.
		if(dynamic)
		{
			ObjectShadowCaster caster = collider.GetComponent<ObjectShadowCaster>();
			if(caster != null)
			{
				bool register = RegisterCaster(caster);
				// The caster is lit when just registered or already owned by this light, so a
				// closer rival light keeps control.
				if(register || caster.RegisteredLightSources == this)
				{
					caster.SwitchEnabled(true);
					
					caster.SetAngle(CalculateAngleNormalized(caster.linkedObject != null && caster.linkedObject.footArea != null ?
					                                         caster.linkedObject.footArea.bounds.center :
					                                         caster.transform.position));
				}
			}
		}
	}
	
	void OnTriggerStay2D(Collider2D collider)
	{
		if(transform.hasChanged)
		   OnTriggerEnter2D(collider);
	}
	
	void OnTriggerExit2D(Collider2D collider)
	{
	}
	#endregion
}
