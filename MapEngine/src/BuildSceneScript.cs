using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs in edit mode too, so the label shows in the editor as well as in play.
/// </summary>
[ExecuteInEditMode] 
// displays build information (supplemental - this will not affect the build version in any way, except when the developer chooses to add an override
public class BuildSceneScript : MonoBehaviour 
{
	public List<string> lines = new List<string>();
		
	void OnGUI() 
	{
	  GUILayout.BeginVertical();
	  
	  GUILayout.Label( "MILANOIR BUILD");
	  foreach (string S in lines)
	  {
	  	GUILayout.Label( S);
	  }
	    
	  GUILayout.EndVertical();
	}
}
