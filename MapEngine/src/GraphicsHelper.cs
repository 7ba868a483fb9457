/*
 * Holds render-queue constants that order light sources, then shadows, background, vision cone and
 * objects. Also converts sprite, bounds and orthographic camera extents into rectangles and
 * bounds. The pixels-per-unit helpers divide texture width in pixels by world width and return 0
 * when there is no sprite or texture.
 */
using UnityEngine;


public static class GraphicsHelper 
{		
	public const int RENDER_ORDER_LIGHTSOURCES				= 1500;			// lightsource rendering order
	public const int RENDER_ORDER_SHADOWS					= 1501;			// shadows rendering order
	public const int RENDER_ORDER_BACKGROUND				= 2000;			// background rendering order
	public const int RENDER_ORDER_VISIONCONE				= 2001;			// vision cone rendering order
	public const int RENDER_ORDER_OBJECTS					= 3000;			// objects rendering order (for the Z-buffer)
	
	
	public static Rect GetSpriteRect( SpriteRenderer sprite)
	{
		return GetBoundsRect( sprite.bounds);
	}
	
	public static Rect GetBoundsRect( Bounds bounds)
	{
		// The corner is the minimum point. For example, center (2,1) with extents (1,0.5) gives a
		// rect at (1,0.5) of size (2,1).
		return new Rect (bounds.center - bounds.extents, bounds.size);
	}
	
	public static Bounds OrthographicBounds(this Camera camera) {
      // For example, orthographicSize 5 at 1920x1080 gives height 10 and width about 17.78. The z
      // size stays 0.
      float aspect = (float)camera.pixelWidth/(float)camera.pixelHeight;
      float height = camera.orthographicSize * 2f;
      Bounds bounds = new Bounds(
         camera.transform.position,
         new Vector3( height * aspect, height, 0f)
      );
      return bounds;
   }
	
	public static int CalculatePixelsPerUnit( SpriteRenderer spriteRenderer)
	{
		if (spriteRenderer.sprite != null)
		{
			// A 128-pixel-wide sprite spanning 2 units gives 64. Any fraction is rounded up.
			return Mathf.CeilToInt(spriteRenderer.sprite.rect.width / spriteRenderer.bounds.size.x);
		}
		return 0;
	}
	
	public static int CalculatePixelsPerUnit( MeshRenderer meshRenderer)
	{
		Material mat;
		
		if (Application.isPlaying)
		{
			mat = meshRenderer.material;
		}
		else
		{
			// Outside play mode the shared material is read, because reading .material would
			// create a material instance in the edited scene.
			mat = meshRenderer.sharedMaterial;
		}
		
		if (mat.mainTexture != null)
		{
			// Tiling scale x multiplies the texture width, so a 256-pixel texture tiled 2x over 4
			// units gives 128.
			return Mathf.CeilToInt(mat.mainTexture.width * mat.mainTextureScale.x / meshRenderer.bounds.size.x);
		}
		return 0;
	}
}
