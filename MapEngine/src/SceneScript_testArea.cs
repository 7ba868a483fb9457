/*
 * Minimal test scene script: Start runs only the base foot-scene Initialize, and InitialSetup
 * waits one frame.
 */
using UnityEngine;
using System.Collections.Generic;

public class SceneScript_testArea : SceneScript 
{
    private System.Collections.IEnumerator Start()
    { 
        yield return Initialize(Globals.SceneType.FootScene); 
    }

    override protected System.Collections.IEnumerator InitialSetup ()
    {
        yield return null;  
    }
}
