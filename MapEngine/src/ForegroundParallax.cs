/*
 * Moves a foreground layer against the map camera: each frame local x is the camera's offset from
 * referencePoint times -parallaxFactor.x, and local y adds the same scaled vertical offset to a
 * stored anchor height.
 */
using UnityEngine;

public class ForegroundParallax : MonoBehaviour
{
	public Camera mapCamera;
	public Vector2 referencePoint;
	public Vector2 parallaxFactor;

	private float startingY;

	// Use this for initialization
	void Start ()
	{
		startingY = transform.localPosition.y;
	}

	public void SetAnchorPosition(float yPos)
	{
		startingY = yPos;
	}

	// Update is called once per frame
	void Update ()
	{
		transform.localPosition =  new Vector2((mapCamera.transform.position.x - referencePoint.x) * -parallaxFactor.x,
		                                       startingY + (mapCamera.transform.position.y - referencePoint.y) * -parallaxFactor.y);
	}
}
