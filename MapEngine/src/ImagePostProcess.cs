using UnityEngine;

/// <summary>
/// Full-screen filter on a camera. material is the camera's screen shader, whose parameters
/// scripts set (night factor, light maps, grayscale, colour); filters are extra passes that are
/// switched on and off one by one (filters[0] is the hit tint, a Rain entry gives the rain
/// material). The engine draws them; nothing here draws.
/// </summary>
public class ImagePostProcess : MonoBehaviour
{
    public enum FilterType
    {
        Tint,
        Rain
    }

    [System.Serializable]
    public struct FilterMaterial
    {
        public FilterType filter;
        public Material material;
        public bool active;
    }

    public Material material;
    public FilterMaterial[] filters = new FilterMaterial[0];

    /// <summary>
    /// The material as set on the camera, kept so each reset copies the untouched original.
    /// </summary>
    private Material sourceMaterial;

    /// <summary>
    /// Puts a fresh copy of the original material in place, so parameters that scripts set in a
    /// previous scene or level are dropped and the shared asset is never changed.
    /// </summary>
    public void ResetMaterial()
    {
        if (sourceMaterial == null)
            sourceMaterial = material;

        material = new Material(sourceMaterial);
    }

    /// <summary>
    /// The texture the dynamic light camera renders into, which the shader uses as a light mask.
    /// </summary>
    public void SetDynamicLightMask(RenderTexture mask)
    {
        material.SetTexture("_DynamicLightMap", mask);
    }
}
