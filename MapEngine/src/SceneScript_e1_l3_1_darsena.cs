/*
 * Minimal foot scene script: Start runs Initialize, and InitialSetup only yields one frame.
 * CheckpointCheck saves CHECKPOINT_POS once the player comes within 2 units of it.
 */
using UnityEngine;
using System.Collections;
using SessionManagement;
using System.Collections.Generic;

public class SceneScript_e1_l3_1_darsena : SceneScript
{
    Vector3 CHECKPOINT_POS = new Vector3(2.82f, -2.36f, 0f);
    IEnumerator Start()
    {
        yield return Initialize(Globals.SceneType.FootScene);
    }

    protected override IEnumerator InitialSetup()
    {
        yield return null;
    }

    IEnumerator CheckpointCheck()
    {
        while (((Vector2)playerObject.transform.position - (Vector2)CHECKPOINT_POS).magnitude > 2f)
        {
            yield return null;
        }
        // The save is skipped when the level was loaded from a checkpoint.
        if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
        {
            FootSceneInitializer.SaveCheckpoint(CHECKPOINT_POS, 1);
        }
    }
}
