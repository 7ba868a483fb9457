/*
 * Path inspector whose Update also runs in edit mode. Whenever the object has moved, or the target
 * field differs from the last one used, it asks the scene's AIExecutor for the movement-matrix
 * nodes nearest to both ends. It also requests two paths: one with no collider and true, and one
 * with this object's CircleCollider2D and false. OnDrawGizmosSelected draws these in yellow and
 * green. ExecutePath walks the Rigidbody2D along the collider path, and its coroutineRunning flag
 * keeps Update from replacing that path mid-walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Runtime;

namespace ArtificialIntelligence.Runtime
{
	[ExecuteInEditMode]
	[RequireComponent(typeof(CircleCollider2D))]
	[RequireComponent(typeof(Rigidbody2D))]
	public class AIPathTester : MonoBehaviour
	{
		AIExecutor AIExecutor;
		const float TEST_MOVEMENT_SPEED = 1.0f;

		public Vector2 target;
		private MovementVertex nearestMovementMatrixNode;
		private MovementVertex nearestMovementMatrixNode_target;
		private List<Vector2> currentAstarPath;
		private List<Vector2> currentRealPath;
		private Vector2 target_last;
		private bool coroutineRunning;

		void Update ()
		{
			// The first Update only looks up the executor and returns, so nodes and paths appear
			// from the next frame on.
			if(AIExecutor == null)
			{
				AIExecutor = AIExecutor.FindObjectOfType<AIExecutor>();
				return;
			}

			if(coroutineRunning)
			{
				return;
			}

			if(transform.hasChanged || target != target_last)
			{
				nearestMovementMatrixNode = AIExecutor.FindNearestMovementMatrixNode(transform.position);
				nearestMovementMatrixNode_target = AIExecutor.FindNearestMovementMatrixNode(target);

				currentAstarPath = AIExecutor.FindPath(transform.position, target, null, true);
				
				currentRealPath = AIExecutor.FindPath(transform.position, target, GetComponent<CircleCollider2D>(), false);

				// Clearing hasChanged and remembering the target means both FindPath calls rerun
				// only after a move or a new target.
				transform.hasChanged = false;
				target_last = target;
			}
		}

		void OnDrawGizmosSelected()
		{
			Gizmos.color = Color.red;
			// Marker radii scale with the matrix spacing: a Spacing_x of 1 gives 0.125 for the
			// target and 0.25 for each nearest node.
			Gizmos.DrawWireSphere(target, AIExecutor.GetMovementMatrix().Spacing_x/8f);
			
			Gizmos.color = Color.white;
			if(nearestMovementMatrixNode_target != null)
				Gizmos.DrawWireSphere(nearestMovementMatrixNode_target.Position.ToVector2(), AIExecutor.GetMovementMatrix().Spacing_x/4f);
			
			if(nearestMovementMatrixNode != null)
				Gizmos.DrawWireSphere(nearestMovementMatrixNode.Position.ToVector2(), AIExecutor.GetMovementMatrix().Spacing_x/4f);
			
			if(currentAstarPath != null)
			{
				Gizmos.color = Color.yellow;
				// One segment is drawn per adjacent pair, so an n-point path gives n-1 lines and a
				// one-point path draws none.
				for(int i = currentAstarPath.Count-1; i > 0; --i)
				{
					Gizmos.DrawLine(currentAstarPath[i], currentAstarPath[i-1]);
				}
				Gizmos.color = Color.white;
			}

			if(currentRealPath != null)
			{
				Gizmos.color = Color.green;
				for(int i = currentRealPath.Count-1; i > 0; --i)
				{
					Gizmos.DrawLine(currentRealPath[i], currentRealPath[i-1]);
				}
				Gizmos.color = Color.white;
			}
		}

		public IEnumerator ExecutePath(float tolerance)
		{
			if(currentRealPath == null || currentRealPath.Count < 1 || coroutineRunning)
				yield break;

			coroutineRunning = true;

			int currentPoint = 0;
			// The outer loop ends only within tolerance of the last waypoint. Each inner loop
			// re-aims at the current waypoint every frame at constant speed, then stops the body
			// before moving on to the next waypoint.
			while(((Vector2)transform.position - currentRealPath[currentRealPath.Count-1]).magnitude > tolerance)
			{
				Vector2 currentWP = currentRealPath[currentPoint];

				while(((Vector2)transform.position - currentWP).magnitude > tolerance)
				{
					GetComponent<Rigidbody2D>().velocity = (currentWP - (Vector2)transform.position).normalized * TEST_MOVEMENT_SPEED;
					yield return null;

				}

				GetComponent<Rigidbody2D>().velocity = Vector2.zero;
				currentPoint ++;
				yield return null;
			}
			coroutineRunning = false;
		}
	}
}
