/*
 * Places a transform at the given x and y and derives its z from height above an offset, once for
 * map scenes and once for car scenes.
 */
using UnityEngine;

public static class TransformExtension
{
	//lets the map entities know how offset from the main camera they should be
	public const float EXTENTS_PERCENTAGE = 0.9f;

	public static void SetMapPosition(this Transform transform, MapRenderer mapRenderer, Vector3 position, float heightOffset)
	{
		// Example: if y minus offset equals Height_2, z is 0.9 times the far clip plane, the
		// clamp's upper bound.
		float z = ((position.y - heightOffset) / mapRenderer.Height_2) * mapRenderer.MapCamera.farClipPlane * EXTENTS_PERCENTAGE;

		z = Mathf.Clamp(z, - mapRenderer.MapCamera.farClipPlane * EXTENTS_PERCENTAGE, mapRenderer.MapCamera.farClipPlane * EXTENTS_PERCENTAGE);

		transform.position = new Vector3(position.x, position.y, z);
	}

	public static void SetMapPosition(this Transform transform, CarSceneRenderer mapRenderer, Vector3 position, float heightOffset)
	{
		// Example: street at y 0 with scale 10 and position y 2 gives 0.2 + 0.5 = 0.7.
		float y = (-mapRenderer.street.transform.position.y + position.y - heightOffset) / mapRenderer.street.localScale.y + 0.5f;
		float fgSortPos = 0;

		if(y < 0)
		{
			// Uses y before clamping, so only positions below the street get this foreground
			// offset.
			fgSortPos = mapRenderer.foreground.transform.position.z + y * 0.5f;
		}

		y = Mathf.Clamp(y, 0,1);
		float z = Mathf.Lerp(-0.45f,-0.050000012f, y);

		transform.position = new Vector3(position.x, position.y, fgSortPos + Mathf.Clamp(z, mapRenderer.camera.nearClipPlane * EXTENTS_PERCENTAGE, mapRenderer.camera.farClipPlane * 0.100000024f));
	}
}
