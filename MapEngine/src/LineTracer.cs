/*
 * Draws a straight line, two pixels thick, from startPos to endPos as a pooled quad that Update
 * re-fits every frame, so moving either public endpoint moves the line. InvertScale mirrors the
 * quad, Alpha feeds the renderer's material, and SetColor tints all four vertices.
 */
using UnityEngine;
using System.Collections.Generic;

public class LineTracer : PooledObject
{
	#region inspector
	public MeshFilter meshFilter;
	public MeshRenderer meshRenderer;
	public Material material;
	public Vector2 startPos;
	public Vector2 endPos;
	private bool invertScale_ = false;
	private float scaleMultiplier = 1f;
	#endregion
	
	private List<Vector2> progressList = new List<Vector2>();
	
	public Vector2 Direction  
	{
		get;
		private set;
	}
	public float AnimationTimer 
	{
		get;
		private set;
	}
	
	private float _alpha = 1f;
	public float Alpha
	{
		get
		{
			return _alpha;
		}
		set
		{
			_alpha = value;
            // Reading meshRenderer.material gives this renderer its own material copy, so the
            // alpha does not change other renderers using the shared material.
            meshRenderer.material.SetFloat("_Alpha", value);
		}
	}

	public bool InvertScale
	{
		get
		{
			return invertScale_;
		}
		set
		{
			invertScale_ = value;
			// A scale of -1 on x draws the line from startPos away from endPos, with the same
			// length.
			scaleMultiplier = value ? -1 : 1;
		}
	}

	void Awake()
	{
		if (meshFilter.sharedMesh == null)
		{
			meshFilter.sharedMesh = new Mesh();
			
			meshFilter.sharedMesh.SetVertices(new List<Vector3>() 
			                                      {
				new Vector3(0, 0, 0), 
				new Vector3(1, 0, 0),
				
				new Vector3(0, -2 / Globals.Globals.DEFAULT_PPU, 0),
				new Vector3(1, -2 / Globals.Globals.DEFAULT_PPU, 0)
			});
			
			meshFilter.sharedMesh.SetIndices(new int[] { 0, 1, 2, 2, 1, 3}, MeshTopology.Triangles, 0);
			
			meshFilter.sharedMesh.SetUVs(0, new List<Vector2>() 
			                                 {
				new Vector2(0, 0), 
				new Vector2(1, 0),
				new Vector2(0, 0),
				new Vector2(1, 0)
			});
		}
	}
	
	void Update()
	{
		transform.position = startPos;
		Direction = (endPos - startPos).normalized;
		// The quad is one unit long, so the x scale equals the distance between the endpoints, for
		// example 3 for points 3 apart; the rotation then lines it up.
		transform.localScale = new Vector3((endPos - startPos).magnitude * scaleMultiplier, 1f, 1f);
		transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg);
	}

	public  void SetColor(Color color)
	{
		// Skipped when the filter has no mesh.
		if (meshFilter.sharedMesh != null)
		{
			List<Color> colorList = new List<Color> { color, color, color, color };
			meshFilter.sharedMesh.SetColors(colorList);
		}
	}
}
