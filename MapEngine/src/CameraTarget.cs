/*
 * Every frame, passes the last Target position that was set to the assigned MapRenderer. Nothing
 * is sent while no renderer is assigned.
 */
using UnityEngine;

public class CameraTarget : MonoBehaviour
{
    public enum CameraTargetMode { CenterOnTarget, RoamInSpace, SpecifiedTarget }

    public CameraTargetMode currentMode;
    public MapRenderer mapRenderer;

    public Vector2 offset;
    public Vector2 margins;
    
    public Vector3 Target { get; set; }

    // Update is called once per frame
    void Update()
    {
        if (mapRenderer != null)
        {
            mapRenderer.SetTarget(Target);
        }
    }
}
