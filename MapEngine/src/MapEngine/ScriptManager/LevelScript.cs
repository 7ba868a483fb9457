/*
 * Holds a level script: named lists of ScriptAction objects, plus the concrete actions that can
 * fill them. At run time the lists live in a dictionary; Save flattens it into an XML-serializable
 * list. Both Load overloads deserialize, rebuild the dictionary, bind each action to the scene
 * object whose ScriptUniqueID matches its objectID, and then call OnLoad. Actions that cache
 * components or positions in WarmUp need it to run before Execute. Execute is a coroutine that
 * calls its OnFinish callback when the action is done.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Xml.Serialization;
using MapEngine.Serialization;

namespace MapEngine.ScriptManager
{
	public class LevelScript : SerializedClass
	{
		/// <summary>
		/// Serialized mirror of actionsQueue. It is refreshed by Save and by deserialization, not
		/// by edits to the dictionary.
		/// </summary>
		[XmlArrayAttribute("ActionsLists"), XmlArrayItem("ActionList")]
		public List<ActionsQueueListEntry> actionsLists;

		/// <summary>
		/// Keyed by list id. XmlSerializer cannot write a Dictionary, so it is ignored here and
		/// carried through actionsLists.
		/// </summary>
		[XmlIgnore]
		public Dictionary<string, List<ScriptAction>> actionsQueue = new Dictionary<string, List<ScriptAction>> ();

		public override void Save (string filename)
		{
			// Rebuilt from scratch on each save, so lists removed from the dictionary do not
			// linger in the file.
			actionsLists = new List<ActionsQueueListEntry> ();
			foreach (KeyValuePair<string, List<ScriptAction>> kvp in actionsQueue) {
				actionsLists.Add (new ActionsQueueListEntry () {
					id = kvp.Key,
					actionList = kvp.Value
				});
			}

			Save<LevelScript> (filename, this);
		}

		/// <summary>
		/// A duplicate id in the file makes Dictionary.Add throw. If several scene objects share an
		/// objectID, the last one found wins; with no match, applyTo is left unchanged.
		/// FindObjectsOfType skips inactive objects, and the scene is scanned once per action.
		/// </summary>
		public static LevelScript Load (string filename)
		{
			LevelScript instance = SerializedClass.Load<LevelScript> (filename);
			foreach (ActionsQueueListEntry entry in instance.actionsLists) {
				instance.actionsQueue.Add (entry.id, entry.actionList);
				foreach (ScriptAction scriptAction in entry.actionList) {
					foreach (ScriptUniqueID scriptID in GameObject.FindObjectsOfType<ScriptUniqueID>()) {
						if (scriptID.UniqueID == scriptAction.objectID) {
							scriptAction.applyTo = scriptID.gameObject;	
						}
					}
					scriptAction.OnLoad ();
				}
			}

			return instance;
		}

		/// <summary>
		/// Same binding steps as the filename overload, reading from a TextAsset instead. A change
		/// to one should be mirrored in the other.
		/// </summary>
		public static LevelScript Load (TextAsset xmlAssetFile)
		{
			LevelScript instance = SerializedClass.Load<LevelScript> (xmlAssetFile);
			foreach (ActionsQueueListEntry entry in instance.actionsLists) {
				instance.actionsQueue.Add (entry.id, entry.actionList);
				foreach (ScriptAction scriptAction in entry.actionList) {
					foreach (ScriptUniqueID scriptID in GameObject.FindObjectsOfType<ScriptUniqueID>()) {
						if (scriptID.UniqueID == scriptAction.objectID) {
							scriptAction.applyTo = scriptID.gameObject;	
						}
					}
					scriptAction.OnLoad ();
				}
			}
			
			return instance;
		}
	}

	/// <summary>
	/// XML form of one dictionary entry: the id is an attribute and the actions are child A
	/// elements.
	/// </summary>
	[XmlRootAttribute ("SA_Entry")]
	public class ActionsQueueListEntry
	{
		[XmlAttributeAttribute ("id")]
		public string id;

		[XmlArrayAttribute ("Actions"), XmlArrayItem ("A")]
		public List<ScriptAction> actionList;
	}

	/// <summary>
	/// Takes no scene object. Execute only waits one frame and then calls OnFinish.
	/// </summary>
	[XmlRootAttribute ("Audio")]
	public class SA_Audio : ScriptAction
	{
		public SA_Audio () : base ()
		{
			_acceptObjectAssignment = false;
			_requiresObjectAssignment = false;
		}
		
		public SA_Audio (string objectID) : base (objectID)
		{
			_acceptObjectAssignment = false;
			_requiresObjectAssignment = false;
		}

		[XmlAttributeAttribute ("Active")]
		public bool activation;

		public override void OnLoad ()
		{
		}
		
		public override void WarmUp ()
		{
		}

		public override IEnumerator Execute (System.Action OnFinish)
		{
			yield return null;
			if (OnFinish != null) {
				OnFinish ();
			}		
		}
		
		public override void Finish ()
		{
		}
		
		public override void DrawEditorBox ()
		{
		}
	}

	/// <summary>
	/// Walks a character to a point by feeding its input axis every frame. It can also switch the
	/// controller mode before or after the walk.
	/// </summary>
	[XmlRootAttribute ("CharacterInput")]
	public class SA_CharacterInput : ScriptAction
	{
		public SA_CharacterInput () : base ()
		{
		}

		public SA_CharacterInput (string objectID) : base (objectID)
		{
		}

		public enum BehaviourChangeMode
		{
			None,
			AtBeginning,
			AtEnd
		}

		/// <summary>
		/// Paired by index with targetMode and combined with the start foot position by
		/// PositionCalculator.CalculatePos.
		/// </summary>
		[XmlAttributeAttribute ("MoveTo")]
		public float[] movementTarget = new float[2];				
		
		[XmlAttributeAttribute ("RelativeTo")]
		public PositioningMode[] targetMode = new PositioningMode[2];

		/// <summary>
		/// The walk ends once the foot position is within this distance of the target point.
		/// </summary>
		[XmlAttributeAttribute ("TargetRange")]
		public float targetRange;

		/// <summary>
		/// The mode to apply. It is read only when behaviourChangeMode is AtBeginning or AtEnd.
		/// </summary>
		[XmlIgnore]
		public CharacterInput.ControllerMode? behaviourChange;

		[XmlIgnore]
		public BehaviourChangeMode? behaviourChangeMode;

		/// <summary>
		/// XmlSerializer cannot write a nullable as an attribute, so each nullable goes through a
		/// value and its Specified flag: written only when set, left null when absent.
		/// </summary>
		[XmlAttributeAttribute ("BehaviourChange")]
		public CharacterInput.ControllerMode BehaviourChangeAttribute { get { return behaviourChange.GetValueOrDefault (); } set { behaviourChange = value; } }
		[XmlIgnore]
		public bool BehaviourChangeAttributeSpecified { get { return behaviourChange.HasValue; } set { } }

		[XmlAttributeAttribute ("BehaviourChangeMode")]
		public BehaviourChangeMode BehaviourChangeModeAttribute { get { return behaviourChangeMode.GetValueOrDefault (); } set { behaviourChangeMode = value; } }
		[XmlIgnore]
		public bool BehaviourChangeModeAttributeSpecified { get { return behaviourChangeMode.HasValue; } set { } }

		CharacterInput characterInput;

		public override void OnLoad ()
		{
		}
		
		public override void WarmUp ()
		{
			// Cached for Execute, which dereferences it without a check, so WarmUp has to run
			// first.
			characterInput = applyTo.GetComponent<CharacterInput>();
			if (characterInput == null) {
				ScriptExecutor.LogError ("Script actor doesn't have CharacterInput component attached to it!");
			}
		}

		public override IEnumerator Execute (System.Action OnFinish)
		{
			if (behaviourChangeMode.HasValue && behaviourChangeMode.Value == BehaviourChangeMode.AtBeginning) {
				characterInput.currentMode = behaviourChange.Value;
			}

			// The target is computed once from the starting foot position, so a relative target
			// does not move while the character walks.
			Vector2 targetPoint = PositionCalculator.CalculatePos (
				characterInput.FootPosition,
				movementTarget, targetMode
			);

			if (applyTo != null) {
				// Sets a unit axis toward the target each frame. For example, foot (0,0) and
				// target (3,4) give a distance of 5 and an axis of (0.6,0.8). The axis is zeroed
				// on arrival so the character stops.
				while (((Vector2)characterInput.FootPosition - targetPoint).magnitude > targetRange) {
					characterInput.currentAxis = (targetPoint - (Vector2)characterInput.FootPosition).normalized;
					yield return null;
				}
				characterInput.currentAxis = Vector2.zero;
			}

			if (behaviourChangeMode.HasValue && behaviourChangeMode.Value == BehaviourChangeMode.AtEnd) {
				characterInput.currentMode = behaviourChange.Value;
			}

			if (OnFinish != null) {
				OnFinish ();
			}
		}

		public override void Finish ()
		{
		}
		
		public override void DrawEditorBox ()
		{
		}

		/// <summary>
		/// Editor preview of the walk. When the object has a CharacterSpawner with a prefab, the
		/// prefab's FootPosition is added to the object's position as the start point. It then
		/// draws a line to the target and a wire sphere of radius targetRange.
		/// </summary>
		public override void DrawGizmos ()
		{
			if (applyTo != null) {
				Vector2 footOffset = Vector2.zero;
				if (applyTo.GetComponent<CharacterSpawner>() != null) {
					CharacterSpawner spawner = applyTo.GetComponent<CharacterSpawner>();
					if (spawner.characterPrefab != null) {
						footOffset = ((CharacterInput)spawner.characterPrefab.GetComponent<CharacterInput>()).FootPosition;
					}
				}

				Vector2 targetPoint = PositionCalculator.CalculatePos (
					(Vector2)applyTo.transform.position + footOffset,
					movementTarget, targetMode
				);

				Gizmos.DrawLine ((Vector3)((Vector2)applyTo.transform.position + footOffset), (Vector3)targetPoint);
				Gizmos.DrawWireSphere (targetPoint, targetRange);
			}
		}
	}

	/// <summary>
	/// Destroys, activates or disables the bound object. All three are written under the Destroy
	/// element.
	/// </summary>
	[XmlRootAttribute ("Destroy")]
	public class SA_GameObjectAction : ScriptAction
	{
		public SA_GameObjectAction () : base ()
		{
		}
		
		public SA_GameObjectAction (string objectID) : base (objectID)
		{
		}

		public enum GameObjectAction
		{
			DestroyObject,
			ActivateObject,
			DisableObject
		}

		[XmlAttributeAttribute ("A")]
		public GameObjectAction action;

		public override void OnLoad ()
		{
		}
		
		public override void WarmUp ()
		{
		}

		public override IEnumerator Execute (System.Action OnFinish)
		{
			if (applyTo != null) {
				switch (action) {
				case GameObjectAction.DestroyObject:
					// Unity destroys the object at the end of the current frame, not immediately.
					GameObject.Destroy (applyTo);
					break;
				case GameObjectAction.ActivateObject:
					applyTo.gameObject.SetActive (true);
					break;
				case GameObjectAction.DisableObject:
					applyTo.gameObject.SetActive (false);
					break;
				}
			}

			// OnFinish is called before the final one-frame yield, so the caller is notified in
			// the same frame the action runs.
			if (OnFinish != null) {
				OnFinish ();
			}			
			yield return null;
		}
		
		public override void Finish ()
		{
		}
		
		public override void DrawEditorBox ()
		{
		}
	}

	/// <summary>
	/// Moves the object in a straight line to a target at speed world units per second, or in one
	/// step when instant is true.
	/// </summary>
	[XmlRootAttribute ("Lerp")]
	public class SA_Lerp : ScriptAction
	{
		public SA_Lerp () : base ()
		{
		}
		
		public SA_Lerp (string objectID) : base (objectID)
		{
		}
		
		[XmlAttributeAttribute ("T")]
		public float[] target = new float[2];

		[XmlAttributeAttribute ("S")]
		public float speed;

		[XmlAttributeAttribute ("M")]
		public PositioningMode[] mode = new PositioningMode[2];

		/// <summary>
		/// Because this defaults to false rather than null, InstantAttributeSpecified is true and
		/// Instant is written even when never set.
		/// </summary>
		[XmlIgnore]
		public bool? instant = false;
		/// <summary>
		/// Attribute form of instant (see SA_CharacterInput.BehaviourChangeAttribute).
		/// </summary>
		[XmlAttributeAttribute ("Instant")]
		public bool InstantAttribute { get { return instant.GetValueOrDefault (); } set { instant = value; } }
		[XmlIgnore]
		public bool InstantAttributeSpecified { get { return instant.HasValue; } set { } }

		private Vector2 targetVector;
		private Vector2 startingPosition;
		private float distance;
		private float progress;

		/// <summary>
		/// Computes the target early when the object is already bound. WarmUp recomputes it from
		/// the object's position at run time.
		/// </summary>
		public override void OnLoad ()
		{
			if (applyTo != null) {
				targetVector = PositionCalculator.CalculatePos ((Vector2)applyTo.transform.position, target, mode);
			}
		}
		
		public override void WarmUp ()
		{
			targetVector = PositionCalculator.CalculatePos ((Vector2)applyTo.transform.position, target, mode);
			startingPosition = (Vector2)applyTo.transform.position;
			// Turns speed into progress per second. For example, distance 4 and speed 2 give 0.5
			// per second, so the move takes about 2 seconds.
			distance = (startingPosition - targetVector).magnitude;
		}
		
		public override IEnumerator Execute (System.Action OnFinish)
		{
			if (applyTo != null) {
				// The position is set from progress before progress advances, so the frame that
				// reaches 1 snaps the object exactly onto the target.
				while (progress < 1) {
					applyTo.transform.position = Vector2.Lerp (startingPosition, targetVector, progress);
					if (!instant.HasValue || !instant.Value) {
						progress += Time.deltaTime * (speed / distance);
					}
					else {
						progress = 1;
					}

					if (progress >= 1) {
						applyTo.transform.position = targetVector;
					}
					yield return null;
				}
			}

			if (OnFinish != null) {
				OnFinish ();
			}
		}
		
		public override void Finish ()
		{
		}
		
		public override void DrawEditorBox ()
		{
		}

		public override void DrawGizmos ()
		{
		}
	}

	/// <summary>
	/// Pins the object to another object, found by script ID, plus an offset, every frame for
	/// duration seconds.
	/// </summary>
	[XmlRootAttribute ("Anchor")]
	public class SA_Anchor : ScriptAction
	{
		public SA_Anchor () : base ()
		{
		}
		
		public SA_Anchor (string objectID) : base (objectID)
		{
		}

		[XmlAttributeAttribute ("T")]
		public string targetScriptID;

		[XmlAttributeAttribute ("D")]
		public float duration;

		[XmlAttributeAttribute ("O")]
		public float[] offset = new float[2];

		private Transform targetTransform;
		private float elapsedTime;

		public override void OnLoad ()
		{
			targetTransform = ScriptUniqueID.FindObjectWithID (targetScriptID).transform;
		}
		
		public override void WarmUp ()
		{
			// A destroyed Unity object compares equal to null, so a target that has been removed
			// triggers a fresh lookup by ID.
			if (targetTransform == null || targetTransform.gameObject == null) {
				targetTransform = ScriptUniqueID.FindObjectWithID (targetScriptID).transform;
			}
		}
		
		public override IEnumerator Execute (System.Action OnFinish)
		{
			while (elapsedTime < duration) {
				// Z comes from the target; the offset moves only X and Y.
				applyTo.transform.position = targetTransform.position + new Vector3 (offset [0], offset [1], 0);
				elapsedTime += Time.deltaTime;
				
				yield return null;
			}
			
			if (OnFinish != null) {
				OnFinish ();
			}
		}
		
		public override void Finish ()
		{
		}
		
		public override void DrawEditorBox ()
		{
		}
		
		public override void DrawGizmos ()
		{
		}
	}

	/// <summary>
	/// Shows a conversation through the game UI. When waitDispose is true, Execute holds until the
	/// UI's dispose callback sets disposed.
	/// </summary>
	[XmlRootAttribute ("Convo")]
	public class SA_ShowConvo : ScriptAction
	{
		public SA_ShowConvo () : base ()
		{
		}

		public SA_ShowConvo (string objectID) : base (objectID)
		{
		}

		[XmlAttributeAttribute ("M")]
		public string message;

		[XmlAttributeAttribute ("T")]
		public UI_Conversation.ConversationType convoType;

		[XmlIgnore]
		public bool? waitDispose;
		/// <summary>
		/// Attribute form of waitDispose (see SA_CharacterInput.BehaviourChangeAttribute).
		/// </summary>
		[XmlAttributeAttribute ("WaitDispose")]
		public bool WaitDisposeAttribute { get { return waitDispose.GetValueOrDefault (); } set { waitDispose = value; } }
		[XmlIgnore]
		public bool WaitDisposeAttributeSpecified { get { return waitDispose.HasValue; } set { } }
		
		public override void WarmUp ()
		{
		}
		
		public override IEnumerator Execute (System.Action OnFinish)
		{
			bool disposed = false;
			switch (convoType) {
			case UI_Conversation.ConversationType.FullscreenCentered:
				SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowFullScreenConvo(message, () => {
					disposed = true;
				});
				break;
			case UI_Conversation.ConversationType.CharacterQuote:
				// Passes the bound object's GameCharacter component to ShowCharacterQuote, so this
				// mode needs applyTo to carry one.
				SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ShowCharacterQuote(applyTo.GetComponent<GameCharacter>(), message, 2, () => {
					disposed = true;
				});
				break;
			}

			// When waitDispose is null or false, the action finishes while the conversation is
			// still on screen.
			if (waitDispose.HasValue && waitDispose.Value) {
				while (!disposed) {
					yield return null;
				}
			}

			if (OnFinish != null) {
				OnFinish ();
			}
			yield return null;
		}
		
		public override void Finish ()
		{
		}
		
		public override void DrawEditorBox ()
		{
		}
	}

	/// <summary>
	/// Switches every CharacterInput found in the scene, and the MapRenderer, between scripted and
	/// live play.
	/// </summary>
	[XmlRootAttribute ("SwitchToScripted")]
	public class SA_SwitchToScriptedMode : ScriptAction
	{
		public SA_SwitchToScriptedMode () : base ()
		{
			_acceptObjectAssignment = false;
			_requiresObjectAssignment = false;
		}
		
		public SA_SwitchToScriptedMode (string objectID) : base (objectID)
		{
			_acceptObjectAssignment = false;
			_requiresObjectAssignment = false;
		}

		[XmlAttributeAttribute ("Active")]
		public bool activation;

		public override void OnLoad ()
		{
		}
		
		public override void WarmUp ()
		{
		}

		public override IEnumerator Execute (System.Action OnFinish)
		{

			// Only characters that exist now are switched; ones spawned later are not touched by
			// this action.
			foreach (CharacterInput c in GameObject.FindObjectsOfType<CharacterInput>()) {
				if (activation) {
					c.SwitchToScriptedMode();
				} else {
					c.RestoreFromScriptedMode();
				}
			}

			GameObject.FindObjectOfType<MapRenderer>().CurrentMode = activation ? MapRenderer.PlayMode.Scripted : MapRenderer.PlayMode.Live;

			yield return null;
			if (OnFinish != null) {
				OnFinish ();
			}		
		}
		
		public override void Finish ()
		{
		}
		
		public override void DrawEditorBox ()
		{
		}
	}
}
