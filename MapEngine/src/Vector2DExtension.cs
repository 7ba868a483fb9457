/*
 * Extension methods copying x and y between Unity vectors and the AI Position type; the ref
 * receivers write into the caller's vector variable itself.
 */
using UnityEngine;
using ArtificialIntelligence.DataStructures;

public static class Vector2DExtension
{
	// Assign position from Position class instance
	public static void FromPositionClass(this ref Vector2 vector, Position positionClass)
	{
		vector.x = positionClass.x;
		vector.y = positionClass.y;
	}

	/// <summary>
	/// Only x and y are written; z keeps its previous value.
	/// </summary>
	public static void FromPositionClass(this ref Vector3 vector, Position positionClass)
	{
		vector.x = positionClass.x;
		vector.y = positionClass.y;
	}

	public static Vector2 ToVector2(this Position positionClass)
	{
		return new Vector2(positionClass.x, positionClass.y);
	}

	public static Position ToPositionClass(this Vector2 vector)
	{
		return new Position{x = vector.x, y = vector.y};
	}
}
