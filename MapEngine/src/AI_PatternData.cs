using UnityEngine;
using ArtificialIntelligence.DataStructures;

public class AI_PatternData : ScriptableObject			
{
	// Action signatures used to build the Action Pattern for this AI
	public PatternActionSignature[] signatures;

	// Change movement behaviour even if the pattern has not finished yet
	public bool allowMovementBehaviourChange = true;

	// Is the repetition of this pattern allowed or should actions be forever called
	// as Once?
	public bool allowPatternRepetition = true;

	// Creates a new ActionPattern at runtime based on data represented in
	// this script data
	public ActionPattern CreatePattern ()
	{
		// Builds a fresh pattern each call so runtime state is not shared between characters using
		// the same asset.
		ActionPattern pattern = new ActionPattern ();

		pattern.allowMovementBehaviourChange = allowMovementBehaviourChange;
		pattern.allowPatternRepetition = allowPatternRepetition;

		// Throws if signatures is null; an empty array yields a pattern with no actions.
		foreach (PatternActionSignature signature in signatures)
			pattern.Actions.Add (signature.CreateAction ());

		return pattern;
	}
}
