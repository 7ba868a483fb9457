using UnityEngine;
using Spine.Unity;

namespace MotionComic
{
	public class MotionComicData : ScriptableObject 
	{
		// Frame drawing mode
		public enum FrameType
		{
			/// <summary>
			/// Plain frame that is played and then advanced according to its SkipMode.
			/// </summary>
			Normal,
			// Input is expected before continuing
			ChoiceInput,	
			// Output for the choice input
			ChoiceOutput,	
			// This frame represents a mission selection
			ExitPoint,		
		}
	
		public enum LabelType
		{
			// -- Non skinned --
			// As in 'Adventure Quest' or in Nuke Caption
			Baloon,			
			// Bold baloon
			BaloonScream,	
			// As in 'Adventure Quest' video intro
			Caption,		
			// Scenery graphic window with mouse click icons
			ChoiceWhite,	
			// Scenery graphic window with mouse click icons
			ChoiceBlack,	
			// For RPG conversations, 4 slots only on screen
			// (alternatively all slots could be enabled)
			// It's not centered
			RPGConvo,		
		}
	
		public enum SkipMode
		{
			// Allow user interaction to skip to the next frame
			Normal,			
			// Wait a certain amount of seconds before skipping to next frame
			WaitSkip,		
			// Do not allow user interaction to skip to next frame,
			// but allow it if there are more choices to pick
			NotSkippable,	
			// Skipping plays this frame and the following FrameWindow
			// frames instantly, then goes to the first frame after them
			FrameWindow,
		}
	
		[System.Serializable]
		public struct FrameInfo
		{
			#region Animation info
			
			public string animationName;

			// Defaults to zero
			public Vector3 frameOffset;
			public Vector2 frameScale;

			// Defaults to zero
			public Vector2 frameNativeSize;

			/// <summary>
			/// Decides whether the choice fields below are used.
			/// </summary>
			public FrameType frameType;
			
			// Used to draw the frame differently if necessary
			// regardless of custom settings (meaning it can be overridden
			// by hardcoded input choice settings)
			// useful for tutorials
			public bool showChoiceInputTutorial;

			// Use Latin numbering instead of Arabic or roman
			public bool invertChoiceInput;			
					
			#endregion
	

			#region Choice Params

			// Regulates invertChoiceInput in RuntimeSelection / reachability
			public bool invertChoiceDefault;

			// Bounds of the rectangle which this choice is associated with
			// in screen pixel coordinates
			public Rect[] choicesBoxes;

			/// <summary>
			/// One label per entry in choicesBoxes, matched by index.
			/// </summary>
			public LabelInfo[] choicesLabels;
				
			// Next animation name when current frame is choice input type
			// (Equals to animation name when left to zero)
			// There could be multiple continuation in code. If multiple
			// isOnlySteadyChoice is set to true then the next frame is
			// player dependent
			public string[] nextAnimation;				
			#endregion
	
			#region Skin and skeleton params
			
			// Additional Graphics; Empty for a normal skeleton sprite
			// animation
			public bool skinned;
			
			public string subFrame;
			public Vector2 subFrameOffset;
			public MotionComicController.TransitionType subFrameTransition;

			#endregion

			#region Animation parameters
			/// <summary>
			/// Start and cut times bound the played portion of the animation; timeScale scales its
			/// playback speed.
			/// </summary>
			public float startTime;
			public float cutTime;
			public float timeScale;
			
			// Loop animation even when frameDuration is not zero?
			public bool loop;
			
			// Defaults to -1 to prevent skipping this frame automatically
			public float waitTimeAfterFinish;
			#endregion
			
			#region Frame parameters
			public SkipMode skipMode;
			/// <summary>
			/// When set, the frame gets its own material copy so parameter changes don't affect
			/// other frames sharing the skin.
			/// </summary>
			public bool instantiateMaterial;			
			#endregion
			
			#region Labels
			public LabelInfo[] labels;			
			#endregion
			
			#region Transition params

			// Clears all previous labels when true
			public bool clearAllPrevious;
			/// <summary>
			/// Only meaningful when clearAllPrevious is false.
			/// </summary>
			public bool keepPreviousLabels;

			public MotionComicController.TransitionType transitionIn;
			public MotionComicController.TransitionType transitionOut;

			// Direction of the slide when using slide type transition
			public Vector2 slideVector;
			public float transitionSpeedMultiplier;
			#endregion
			
			#region Sounds
			public SoundInfo[] sounds;					
			#endregion
		}
		
		// 2 materials with shader independent parameters, one for frames, one for labels/choices
		public Material skin;
		
		// Animation data
		public SkeletonDataAsset skeletonData;

		// Background music & params
		public string backgroundMusic;
		public int backgroundMusic_part;
		
		#region Script data parameters
		
		public FrameInfo[] frames;

		#endregion
	}
}
