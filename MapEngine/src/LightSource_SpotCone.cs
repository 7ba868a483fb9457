/*
 * Builds and reshapes a spot light cone mesh from the light's position to a target, with a sprite
 * at the target. Awake creates an eight-vertex placeholder if none is assigned; UpdateMesh moves
 * the vertices, keeping the same order and triangles, and SetIntensity fades mesh and sprite
 * together.
 */
using UnityEngine;
using System.Collections.Generic;

public class LightSource_SpotCone : MonoBehaviour
{
	public enum ConeDirection
	{
		Right = 0,
		Left = 1,
		Down = 2,
	}
	
	public ConeDirection direction;
	public MeshFilter meshFilter;
	public SpriteRenderer spotRenderer;
	
	public float spotLightRadius;
	public float softessRadius;
	
	// Use this for initialization
	void Awake ()
	{
		if(meshFilter.sharedMesh == null)
		{
			meshFilter.sharedMesh = new Mesh();
			// Vertex order: 0 source centre, 1 and 5 source top and bottom, 3 target centre, 2 and
			// 4 target edges at spotLightRadius, 6 and 7 outer edges at softessRadius.
			meshFilter.sharedMesh.SetVertices(new List<Vector3>{
				new Vector3(-0.5f , 0 , 0),              
				new Vector3(-0.5f , 0.5f , 0),
				new Vector3(0.5f , 0.5f , 0),
				new Vector3(0.5f , 0 , 0),
				new Vector3(0.5f , -0.5f , 0),
				new Vector3(-0.5f , -0.5f , 0),
				new Vector3(0.5f , 0.75f , 0),
				new Vector3(0.5f , -0.75f , 0),
			});
			
			// The first four triangles fill the core cone; 1-6-2 and 5-4-7 are the soft fringes
			// above and below.
			meshFilter.sharedMesh.SetIndices(new int[]{0, 1, 2, 
				2, 3, 0,
				0, 3, 4,
				4, 5, 0,
				1, 6, 2,
				5, 4, 7
			}, MeshTopology.Triangles, 0);
			
			//The texture is clamped so the only contacts are on the borders. Using this
			//it is possible to use uvs
			meshFilter.sharedMesh.SetUVs(0, new List<Vector2>{
				new Vector2 (0 , 0),              
				new Vector2 (0 , 0),
				new Vector2 (1 , 0),
				new Vector2 (1 , 0),
				new Vector2 (1 , 0),
				new Vector2 (0 , 0),
				new Vector2 (1 , 1),
				new Vector2 (1 , 1),
				
			});
		}
	}
	
	public void UpdateMesh(Vector3 lightSourcePosition, Vector3 target, float sourceWidth)
	{
		transform.position = lightSourcePosition;
		Vector3 relativeTarget = target - lightSourcePosition;
		spotRenderer.transform.localPosition = relativeTarget;
		
		// meshFilter.mesh gives this object its own mesh instance, so the shared placeholder is
		// left unchanged.
		Mesh mesh = meshFilter.mesh;
		// Widths always run vertically; sourceWidth 2 spans y -1 to 1 at the source.
		mesh.SetVertices(new List<Vector3>{
			Vector3.zero,              
			Vector3.up * sourceWidth * 0.5f,
			relativeTarget + (Vector3.up * spotLightRadius),
			relativeTarget,
			relativeTarget +(Vector3.down * spotLightRadius),
			Vector3.down * sourceWidth * 0.5f,
			relativeTarget +(Vector3.up * softessRadius),
			relativeTarget +(Vector3.down * softessRadius)
			
		});
	}
	
	#region FADE
	
	public void SetIntensity(float intesity)
	{
		Color c = new Color(1, 1, 1, intesity);
		spotRenderer.color = new Color( spotRenderer.color.r, spotRenderer.color.g, spotRenderer.color.b, intesity);

		Mesh mesh = meshFilter.mesh;
		// Eight white vertex colours, one per vertex, carry only the alpha.
		mesh.SetColors(new List<Color>{
			c,c,c,c,c,c,c,c
		});
	}
	#endregion
}
