/*
 * Drives a LightSource from curves and an anchor. Each frame a masking part with alpha above 0.5
 * switches the light off; otherwise BlinkCurve, evaluated at the time since enable, switches it on
 * for values above zero, and IntensityCurve sets its alpha. The light can also track
 * anchoredObject per axis, and an optional Animator is started once in Start.
 */
using UnityEngine;

[RequireComponent(typeof(LightSource))]
public class LightSource_FX : MonoBehaviour
{
	public AnimationCurve BlinkCurve;
	public AnimationCurve IntensityCurve;
	public LightSource source;
	public MapObject anchoredObject;
	MapObject lastAnchoredObject = null;
	Vector3 anchorOriginalPos, sourceOriginalPos;
	public MapObjectDisappearingPart maskingObject;
	public Animator animator;
	public AnimationType animationType;
	public AnchorMode xAnchor = AnchorMode.Align;
	public AnchorMode yAnchor = AnchorMode.Follow;
	
	float elapsedTime;
	
	
	public enum AnchorMode { None, Align, Follow }
	public enum AnimationType { Off, Loop, OneShot }

	void Start()
	{
		if(source == null)
			source = GetComponent<LightSource>();
		
		ResetAnchorPosition();

		if(animator != null && animationType != AnimationType.Off)
		{
			if(animationType == AnimationType.Loop)
				animator.SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1 );
			else
			{
				animator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
				animator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
			}
		}
	}
	
	void Update()
	{
		if(maskingObject != null)
		{
			if(maskingObject.baseSprite.color.a > 0.5f)
				source.Switch(false);
			else
			{
				// With a mask but no blink keys the light is simply on; with neither, Switch is
				// never called here.
				if(BlinkCurve == null || BlinkCurve.keys.Length == 0)
					source.Switch(true);
				else	source.Switch(BlinkCurve.Evaluate(elapsedTime) > 0f);
			}
		}
		//No masking object
		else if(BlinkCurve != null && BlinkCurve.keys.Length > 0)
			source.Switch(BlinkCurve.Evaluate(elapsedTime) > 0f);

		if(IntensityCurve != null && IntensityCurve.keys.Length > 0)
			source.SetIntensity(IntensityCurve.Evaluate(elapsedTime));

		// Changing the anchor re-captures both start positions so Follow measures movement from
		// the new anchor.
		if(anchoredObject != lastAnchoredObject)
			ResetAnchorPosition();
		lastAnchoredObject = anchoredObject;

		if(anchoredObject != null && anchoredObject.transform.hasChanged)
		{
			float newX = transform.position.x;
			float newY = transform.position.y;

			switch (xAnchor)
			{
			// Align copies the anchor's coordinate; Follow adds the anchor's movement to the
			// light's start, e.g. light start x 10, anchor start 2, anchor now 5 gives 13; None
			// keeps the axis.
			case LightSource_FX.AnchorMode.Align:
				newX = anchoredObject.transform.position.x;
				break;
			case LightSource_FX.AnchorMode.Follow:
				newX = sourceOriginalPos.x + (anchoredObject.transform.position.x - anchorOriginalPos.x);
				break;
				
			}

			switch (yAnchor)
			{
			case LightSource_FX.AnchorMode.Align:
				newY = anchoredObject.transform.position.y;
				break;
			case LightSource_FX.AnchorMode.Follow:
				newY = sourceOriginalPos.y + (anchoredObject.transform.position.y - anchorOriginalPos.y);
				break;
				
			}

			transform.position = new Vector3(newX, newY, transform.position.z);
		}

		elapsedTime += Time.deltaTime;
	}

	void OnEnable()
	{
		elapsedTime = 0f;
	}
	
	void ResetAnchorPosition()
	{
		if(anchoredObject != null)
		{
			anchorOriginalPos = anchoredObject.transform.position;
			sourceOriginalPos = source.transform.position;
		}
	}
}
