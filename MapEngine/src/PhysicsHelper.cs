using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Physics queries shared by combat and the AI: a scratch layer for objects that a query must
/// see alone or must not see, and distances in the map's flattened perspective.
/// </summary>
public static class PhysicsHelper
{
    /// <summary>
    /// Height of the map's ground compared with its width, as in character movement.
    /// </summary>
    public const float DEFAULT_VERTICAL_SCALE = 0.75f;

    // Objects moved to the temp layer, with the layer they came from
    private static readonly Dictionary<GameObject, int> movedObjects = new Dictionary<GameObject, int>();

    /// <summary>
    /// Moves the object to the TempCalculation layer until RestoreLayers. Moving it twice keeps
    /// the first layer it had.
    /// </summary>
    public static void GoToTempLayer(GameObject obj)
    {
        if (!movedObjects.ContainsKey(obj))
        {
            movedObjects[obj] = obj.layer;
        }
        obj.layer = LayerMask.NameToLayer(Globals.LayerDictionary.TEMP_CALCULATION);
    }

    /// <summary>
    /// Puts every object moved by GoToTempLayer back on its own layer.
    /// </summary>
    public static void RestoreLayers()
    {
        foreach (KeyValuePair<GameObject, int> pair in movedObjects)
        {
            if (pair.Key != null)
            {
                pair.Key.layer = pair.Value;
            }
        }
        movedObjects.Clear();
    }

    /// <summary>
    /// The length, along the angle (radians), of a distance that is full across the map and
    /// shortened by verticalScale up and down it: the radius of that ellipse. For example 8 at
    /// an angle of 0 is 8, straight up it is 6.
    /// </summary>
    public static float PerspectiveDistance(float distance, float angle, float verticalScale = DEFAULT_VERTICAL_SCALE)
    {
        float x = verticalScale * Mathf.Cos(angle);
        float y = Mathf.Sin(angle);
        return distance * verticalScale / Mathf.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// True when something on the layers blocks a path of the given radius from start to end:
    /// the centre line and the two edge lines are tested. A radius of 0 tests the centre line
    /// only.
    /// </summary>
    public static bool BoldLinecast(Vector2 start, Vector2 end, float radius, string[] layerNames)
    {
        int layerMask = LayerMask.GetMask(layerNames);
        if (Physics2D.LinecastAll(start, end, layerMask).Length > 0)
        {
            return true;
        }
        if (radius > 0f)
        {
            Vector2 direction = (end - start).normalized;
            Vector2 side = new Vector2(-direction.y, direction.x) * radius;
            return Physics2D.LinecastAll(start + side, end + side, layerMask).Length > 0
                || Physics2D.LinecastAll(start - side, end - side, layerMask).Length > 0;
        }
        return false;
    }
}
