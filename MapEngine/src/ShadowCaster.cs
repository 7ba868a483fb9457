/*
 * Base for shadow components that keeps one registered light source, detaching from the old light
 * when a different one registers; enabling and angle handling are left to subclasses.
 */
using UnityEngine;

public abstract class ShadowCaster : MonoBehaviour
{
	private static string SHADOW_MATERIAL_NAME_CARDBOARD = "Mat_Shadows_Cardboard";
	public enum ShadowType
	{
		Off = 0,
		Cardboard,
		BoxProjection,
	}

	public LightSource RegisteredLightSources { get; private set; }

	public Material shadowMaterial;
	public float angle = 0f;

	public void RegisterLightSource(LightSource light)
	{
		if(RegisteredLightSources != null && light != RegisteredLightSources) RegisteredLightSources.RemoveCaster(this);

		RegisteredLightSources = light;
	}

	public abstract void SwitchEnabled(bool enabled);

	public abstract void SetAngle(float angle);

	protected bool CanUseSharedMaterial(Material material)
	{
		// Exact, case-sensitive match against the single material name above.
		if(material.name == SHADOW_MATERIAL_NAME_CARDBOARD) return true;

		return false;
	}
}
