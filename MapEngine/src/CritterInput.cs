/*
 * Drives a small animated creature. When an AI executor exists, Start gives the creature a brain
 * and registers it. In AI mode, each Update steers along the brain's current path: it advances
 * waypoints, waits at the path end, and asks for a new path on timeout or when stuck for half a
 * second. The resulting axis becomes a Rigidbody2D velocity and feeds the animator parameters and
 * the horizontal sprite flip. Scripted mode stores the prior mode for later restoring.
 */
using UnityEngine;
using ArtificialIntelligence.Core;
using ArtificialIntelligence.Runtime;

[RequireComponent(typeof(Animator))]
public class CritterInput : MonoBehaviour 
{
	private const float CURSOR_LOCK_UNSTICK_MAGNITUDE = 0.6f;

	public enum ControllerMode
	{
		HumanPlayer = 0,
		AI = 1,
		ScriptControlled = 2
	}

	public readonly string CONTROLLERNAME_AXIS_X = "Horizontal";
	public readonly string CONTROLLERNAME_AXIS_Y = "Vertical";

	public Animator Animator            { get { return animator; } }
	public Vector2 currentAxis;

	private Vector2 lastCurrentAxis = Vector2.zero;
	
    /// <summary>
    /// Position at the end of the previous Update, used to detect being stuck.
    /// </summary>
    public Vector3 LastPosition { get; private set; }

	public float speed = 1f;
	public ControllerMode currentMode = ControllerMode.AI;
	
	private ControllerMode savedMode;
	private Animator animator;
	private SpriteRenderer spriteRenderer;

	public AIBrain AIBrain { get {return _aibrain;}}
	
	private AIBrain _aibrain;
	
	/// <summary>
	/// Index of the waypoint being walked toward, and the path version it belongs to. A newer brain
	/// version restarts the index at 0.
	/// </summary>
	public int AIPathExecutionPoint { get; private set; }
	public uint AIPathCurrentVersion { get; private set; }

    public CircleCollider2D footArea;

	private float timer_AIPathreset;
	public bool EverEnteredScreen { get; set; }

	/// <summary>
	/// Seconds the creature has pushed the same non-zero axis without moving.
	/// </summary>
	private float timer_stuckTime;
	
	void Awake()
	{
		animator = GetComponent<Animator>();
		spriteRenderer = GetComponent<SpriteRenderer>();
	    
		LastPosition = transform.position;
	}

	void Start() 
	{
		// Without an AI executor the creature gets no brain, and AI mode does nothing.
		if (AIExecutor.instance != null)
		{
			var brain = new CritterBrain(GetInstanceID(),
										 -1,
										 GetInstanceID(),
										 new ArtificialIntelligence.DataStructures.Position()
			                             {
			                                 x = transform.position.x,
			                                 y = transform.position.y
			                             },
			                             null);

			ImplantBrain(brain);

			AIExecutor.instance.RegisterBrain(new AIExecutor.RegisteredBrain
			{
				brain = brain,
				instanceID = GetInstanceID(),
				critter = this
			});
		}
	}
	
	void Update ()
	{
	    if (!EverEnteredScreen)
	    {
	        // Once the creature is within the main camera's orthographic view, the flag stays true
	        // and is not rechecked.
	        if (GraphicsHelper.OrthographicBounds(Camera.main).Contains((Vector2)transform.position))
	        {
                EverEnteredScreen = true;
	        }
	    }

		switch (currentMode)
		{
			case (ControllerMode.HumanPlayer):
				break;
			case (ControllerMode.AI):
				if (AIBrain == null)
					break;                
				
				ExecuteAIMovement();

				// After half a second without moving, the axis is cleared and the brain's path is
				// reset. Note that currentAxis is zeroed here, which also resets the timer below.
				if (timer_stuckTime >= 0.5f)
				{
					currentAxis = Vector2.zero;
					AIBrain.ResetCurrentPath();
				}

				break;
			case (ControllerMode.ScriptControlled):
				break;
		}

		if (currentAxis != Vector2.zero)
		{
            float modifier = 1f;

			// Vertical speed is scaled by 0.75. For example, axis (0,1) at speed 2 gives velocity
			// (0,1.5).
			this.GetComponent<Rigidbody2D>().velocity = new Vector2(currentAxis.x, currentAxis.y * 0.75f) * speed * modifier;

            // The creature counts as stuck only when the axis matches last frame's and the
            // position has not changed since the end of last frame.
            if (currentAxis == lastCurrentAxis && LastPosition == transform.position)
            {
                timer_stuckTime += Time.deltaTime;
            }
            else
            {
                timer_stuckTime = 0f;
            }
		}
		else
		{
			this.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
			timer_stuckTime = 0f;
		}

		// These are stored after the checks above so that the next frame compares against this
		// frame's values.
		lastCurrentAxis = currentAxis;
		
		UpdateAnimatorParameters();
		UpdateGraphicsRenderer();

        LastPosition = transform.position;
	}
	
	private void UpdateAnimatorParameters()
	{
		animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude, currentAxis.magnitude);
		
		animator.SetFloat(Globals.AnimatorHashes.CritterAnimator.Parameters.CurrentAxis_X, currentAxis.x);
		animator.SetFloat(Globals.AnimatorHashes.CritterAnimator.Parameters.CurrentAxis_Y, currentAxis.y);
		
		// The idle axis is only updated for inputs of at least 0.1, so a stopped creature keeps
		// its last facing.
		if (Mathf.Abs(currentAxis.x) >= 0.1f ||
		    Mathf.Abs(currentAxis.y) >= 0.1f)
		{
			animator.SetFloat(Globals.AnimatorHashes.CritterAnimator.Parameters.IdleAxis_X, currentAxis.x);
			animator.SetFloat(Globals.AnimatorHashes.CritterAnimator.Parameters.IdleAxis_Y, currentAxis.y);
		}
	}
	
	private void UpdateGraphicsRenderer()
	{
		bool reverseDir = animator.GetFloat(Globals.AnimatorHashes.CritterAnimator.Parameters.IdleAxis_X) > 0f;

		// The sprite is mirrored on x when the idle axis points right.
		spriteRenderer.transform.localScale = new Vector3(reverseDir ? -1 : 1, 1f, 1f);
	}

	public void KillCharacter()
	{
		this.enabled = false;
		currentAxis = Vector2.zero;
		this.GetComponent<Rigidbody2D>().velocity = Vector2.zero;

		animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.Dead, true);
		animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.MovingMagnitude, 0f);
	}

	public void SwitchToScriptedMode()
	{
		// The previous mode is saved only when not already scripted, so repeated calls do not
		// overwrite it with ScriptControlled.
		if (currentMode != ControllerMode.ScriptControlled)
		{
			savedMode = currentMode;
		}
		
		currentMode = ControllerMode.ScriptControlled;
		
		currentAxis = Vector2.zero;
	}
	
	public void RestoreFromScriptedMode()
	{
		currentMode = savedMode;
	}
	
	/// <summary>
	/// angle is in radians and is turned into a unit direction from +x. Both the looking axis and
	/// the idle axis are set to it.
	/// </summary>
	public void SetLookingDirection(float angle)
	{
		Vector3 lookDir = Vector3.right;
		lookDir = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg) * lookDir;
		
		animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_X, lookDir.x);
		animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.LookingAxis_Y, lookDir.y);
		
		animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_X, lookDir.x);
		animator.SetFloat(Globals.AnimatorHashes.CharacterAnimator.Parameters.IdleAxis_Y, lookDir.y);
	}
	
	void OnTriggerEnter2D(Collider2D other)
	{

	}

	public void ImplantBrain(AIBrain brain)
	{
		_aibrain = brain;

        // LastPosition is reset so the new brain does not start with a stale stuck comparison.
        LastPosition = transform.position;
	}

	/// <summary>
	/// Sets the mode that RestoreFromScriptedMode will return to, without changing the current
	/// mode.
	/// </summary>
	public void ForceSavedMode(ControllerMode mode)
	{
		savedMode = mode;
	}

	private void ExecuteAIMovement()
	{
		Vector2 newAxis = Vector2.zero;

		if (AIBrain.CurrentMovementPath != null)
		{
			if (AIPathCurrentVersion < AIBrain.currentMovementPathVersion)
			{
				AIPathExecutionPoint = 0;
				AIPathCurrentVersion = AIBrain.currentMovementPathVersion;
			}

			// The index is clamped to the last waypoint, so an index past the end keeps targeting
			// the final point.
			newAxis = (Vector2) AIBrain.CurrentMovementPath[Mathf.Min(AIPathExecutionPoint, AIBrain.CurrentMovementPath.Count - 1)].Position.ToVector2() - (Vector2) transform.position;

			// Reaching within the tolerance (foot radius × PATHFINDING_WAYPOINT_TOLERANCE) of the
			// waypoint asks the executor for the next smoothed point.
			if (newAxis.magnitude <= footArea.radius * AIBrain.PATHFINDING_WAYPOINT_TOLERANCE)
			{
				AIPathExecutionPoint = AIExecutor.FindNextSmoothPathPoint(AIBrain.CurrentMovementPath, AIPathExecutionPoint, this.GetComponent<CircleCollider2D>(), 1f);

				// Past the end of the path, the creature stands still and accumulates wait time.
				// Once that exceeds the timeout, the path is reset.
				if (AIBrain.CurrentMovementPath != null && AIPathExecutionPoint >= AIBrain.CurrentMovementPath.Count)
				{
					newAxis = Vector2.zero;
					AIPathExecutionPoint = AIBrain.CurrentMovementPath.Count;

					timer_AIPathreset += Time.deltaTime;          
					
					// The default is 0.5 s. If several timeout entries match the current movement
					// behaviour, the last one wins.
					float TIMEOUT = 0.5f;
					
					for (int i = 0; i < AIBrain.Psicology.parameters.pathresetTimeout.Length; i++)
					{
						if (AIBrain.Psicology.parameters.pathresetTimeout[i].behaviour == AIBrain.MovementBehaviour)
						{
							TIMEOUT = AIBrain.Psicology.parameters.pathresetTimeout[i].timeout;
						}
					}
					
					if (timer_AIPathreset > TIMEOUT)
					{
						AIPathExecutionPoint = 0;
						timer_AIPathreset = 0f;
						
						AIBrain.ResetCurrentPath();
					}
				}
				else
				{
					// The previous axis is kept for this frame, while the next waypoint is only
					// aimed at on the following frame.
					newAxis = currentAxis;
				}
			}
		}

		// Normalizing keeps the speed independent of the distance to the waypoint; a zero vector
		// stays zero.
		currentAxis = newAxis.normalized;
	}
	
	public bool HasBrain()
	{
		return !(_aibrain == null);
	}

	void OnDrawGizmosSelected()
	{
	}
}
