using UnityEngine;

/// <summary>
/// Where a weapon fires from in one aiming direction (WeaponData.firePoints is indexed by
/// direction), as offsets from the shooter's position.
/// </summary>
[System.Serializable]
public struct FirePointInfo
{
	// Muzzle offset, where the bullet starts
	public Vector2 firePoint;

	// Offset where the spent shell comes out; z lowers the height above the feet the shell is
	// drawn at: 0 keeps the full height, 1 puts it at foot level
	public Vector3 shellExpulsionPoint;
}
