using UnityEngine;

/// <summary>
/// Where a throwable leaves the hand in one throwing direction (ThrowableData.throwPoints is
/// indexed by direction).
/// </summary>
[System.Serializable]
public struct ThrowPointInfo
{
	// Offset from the thrower's position
	public Vector2 throwPoint;

	// Fraction of the throw animation at which the object is released
	public float animationDelay;
}
