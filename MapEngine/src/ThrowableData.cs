/*
 * Asset settings for a throwable: range, ammo, throw points, sound and type.
 */
using UnityEngine;

public class ThrowableData : ScriptableObject
{
	public float range;

	public int maxAmmo = 1;
	
	public ThrowPointInfo[] throwPoints;
	
	public string audio_throw;

	public BulletManager.ThrowableType throwableType;
}
