using System;
using System.Collections;
using System.Collections.Generic;
using Globals;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Spine;
using Rewired;
using SessionManagement;
using SimpleJSON;

namespace MotionComic
{
    /// <summary>
    ///  Classe che rappresenta il motore dei fumetti animati
    /// </summary>
    public class MotionComicController : MonoBehaviour
    {
        /// <summary>
        ///  Custom class used to store a platform-dependant continue button
        /// </summary>
        [Serializable]
        public struct ContinueButtonData
        {
            /// <summary>
            ///  The platform (or to be more precise, the control scheme) for which this button should activate itself
            /// </summary>
            public string platform;
            /// <summary>
            ///  The actual image for this button
            /// </summary>
            public Image buttonImage;
        }

        /// <summary>
        ///  Way the comic is shown on screen
        /// </summary>
        public enum MotionComicOnScreenMode
        {
            StandAlone,
            InGameOverlay
        }

        /// <summary>
        ///  Transitions available for frames entering and leaving the screen
        /// </summary>
        public enum TransitionType
        {
            None,
            Fade,
            CrossFade,
            StayOnScreen,
            HalfFade,
            Slide,
            ZoomIn
        }

        private const float MINIMUM_FRAME_WAIT_TIME = 1f;           // minimum time a frame waits before moving on
        private const float LABEL_ALPHA_SPEED = 2f;                 // speed used to fade labels in
        private const float FRAME_HALF_FADE_TRANSITION_VALUE = 0.75f;   // threshold at which a half fade stops
        private const float MULTILINE_WAIT_TIME = 0f;               // time to wait between balloon labels
        private const float CAPTION_WAIT_TIME = 0f;                 // time to wait between captions
        private const int REFERENCE_RESOLUTION_W = 640;             // reference screen width
        private const int REFERENCE_RESOLUTION_H = 360;             // reference screen height

        #region Parametri configurabili all'interno dell'editor

        /// <summary>
        ///  Prefab used to spawn frame animators - motion comic panel renderers
        /// </summary>
        public MotionComicFrameAnimator frameAnimatorPrefab;   // prefab used to spawn animator objects at runtime

        /// <summary>
        ///  Riferimento all'oggetto root del fumetto animato
        /// </summary>
        public GameObject rootObject;    // object containing all the components of the motion comic system

        /// <summary>
        ///  Riferimento alla camera del fumetto animato
        /// </summary>
        public Camera comicCamera;    // used to capture button clicks when the comic is implemented as the choice menu

        /// <summary>
        ///  Reference to the motion comic's canvas component
        /// </summary>
        public CanvasScaler scaler;     // used to scale the comic's UI for different screen resolutions

        /// <summary>
        ///  Immagine utilizzata come sfondo, se il fumetto in esecuzione è mostrato dentro il motore di gioco
        /// </summary>
        public Image backgroundOverlay;   // sprite used to cover the game around the comic when it's played in-game

        /// <summary>
        ///  Immagine utilizzata come overlay, se il fumetto in esecuzione è mostrato all'interno del gioco
        /// </summary>
        public Image foregroundOverlay; // sprite used to cover the comic on-screen to implement flash effects

        /// <summary>
        ///  A set of valid gamepad button names, one for each supported platform (usually checked by a special instance of [[UI_VisualButtonPulse]])
        /// </summary>
        public ContinueButtonData[] continueButtons;    // array of buttons to show when a frame must be skipped manually by the player - we want them to be platform-dependant

        /// <summary>
        ///  The command name situated on the horizontal axis
        /// </summary>
        public readonly string CONTROLLERNAME_AXIS_X = "HorizontalMenu";

        /// <summary>
        ///  The command name situated on the vertical axis
        /// </summary>
        public readonly string CONTROLLERNAME_AXIS_Y = "VerticalMenu";

        /// <summary>
        ///  The command name tied to skipping the entire comic
        /// </summary>
        public readonly string CONTROLLERNAME_SKIP_TOTAL = "Escape";

        /// <summary>
        ///  The command name tied to skipping a single frame
        /// </summary>
        public readonly string CONTROLLERNAME_SKIP_SINGLE = "Submit";

        /// <summary>
        ///  Reserved for platform-dependant button icons
        /// </summary>
        public readonly string CONTROLLERNAME_CONFIRM = "Submit";

        /// <summary>
        ///  Reserved for platform-dependant button icons
        /// </summary>
        public readonly string CONTROLLERNAME_CONFIRM_ALT_KEYBOARD = "FireGun" + CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD;

        /// <summary>
        ///  Reserved for platform-dependant button icons
        /// </summary>
        public readonly string CONTROLLERNAME_CONFIRM_ALT_JOY1 = "FireGun" + CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1;

        /// <summary>
        ///  The pool of labels to draw inside balloons
        /// </summary>
        public GameobjectPool baloonLabelsPool;

        /// <summary>
        ///  The pool of labels to draw inside black-colored balloons
        /// </summary>
        public GameobjectPool baloonLabelsPool_bold;

        /// <summary>
        ///  The pool of captions (off-screen labels)
        /// </summary>
        public GameobjectPool captionLabelsPool;

        /// <summary>
        ///  The pool of labels to highlight white options in the (invisible) Choice Menu
        /// </summary>
        public GameobjectPool choiceLabelsPool_white;

        /// <summary>
        ///  The pool of labels to highlight black options in the (invisible) Choice Menu
        /// </summary>
        public GameobjectPool choiceLabelsPool_black;

        /// <summary>
        ///  Used as default font in case no override font is specified
        /// </summary>
        public Font defaultFont_balloon;

        /// <summary>
        ///  Used as default font in case no override font is specified
        /// </summary>
        public Font defaultFont_caption;

        /// <summary>
        ///  Default background color, used by the system when no valid background color is present in the configuration file.
        /// </summary>
        public static Color DEFAULT_INGAME_BACKGROUND_COLOR = new Color(0.1f, 0.1f, 0.1f, 0.8f);

        #endregion // Parametri configurabili all'interno dell'editor

        #region Proprietà della classe

		/// <summary>
		///  Gets the index of the currently displayed frame.
		///  To be precise, the index of the currently active frame animator
		///  <remarks> This proprety resets to '-1' every time #Initialize is called. </remarks>
		/// </summary>
		public int CurrentIndex { get; private set; }
		/// <summary>
		///  Gets the index of the previously displayed frame.
		///  To be precise, the index of the frame animator that was last active before the currently active one.
		/// </summary>
		public int PreviousIndex { get; private set; }
		/// <summary>
		/// Gets the 1-based index of the choice last made by the player
		/// </summary>
		public int LastChoiceIndex { get; private set; }

		int baseChoiceIndex = 0;						// suffix for button functionalities

		MotionComicFrameAnimator[] frameAnimators;     // reference to instantiated animation containers

		private int lastScreenHeight = 0;							// used to refit new labels when the camera changes in the editor
		private MotionComicData data;                    // reference to the motion comic resource containing animation data
		private MotionComicOnScreenMode mode;							// it's either stand-alone or integrated into the game

		/// <summary>
		///  Used by external classes when the player completes viewing a fumetto
		/// </summary>
        public System.Action OnCompletion;

		float cutTime = 0.0f;                   // generic timer that represents the actual timing to use when checking for frame cutTime
		private bool transitioning = false;			// true while a transition is ongoing

		/// <summary>
		///  Transition componenets for the RED component
		///  <remarks> Works on a scale from 0.0f to 1.0f, where 0.0f is black and 1.0f is full color </remarks>
		/// </summary>
		public AnimationCurve transitionAlpha_R;		
		/// <summary>
		///  Transition componenets for the GREEN component
		///  <remarks> Works on a scale from 0.0f to 1.0f, where 0.0f is black and 1.0f is full color </remarks>
		/// </summary>
		public AnimationCurve transitionAlpha_G;		
		/// <summary>
		///  Transition componenets for the BLUE component
		///  <remarks> Works on a scale from 0.0f to 1.0f, where 0.0f is black and 1.0f is full color </remarks>
		/// </summary>
		public AnimationCurve transitionAlpha_B;		
		/// <summary>
		///  Transition componenets for the ALPHA component
		///  <remarks> Works on a scale from 0.0f to 1.0f, where 0.0f is black and 1.0f is full color </remarks>
		/// </summary>
		public AnimationCurve transitionAlpha_A;		
        #endregion // Proprietà della classe

        /// <summary>
        ///  The rpg convo root.
        /// </summary>
        public MotionComicRPGConvo rpgConvoRoot;
		
		#region Gestori Interni

		/// <summary>
		///  Initializes this Motion Comic
		/// </summary>
		/// <param name="comicData">Data used to create the comic</param>
		/// <param name="mode">Running mode of the motion comic</param>
		/// <param name="backgroundColor">Comic's background color, used in different ways depending on the running mode</param>
		/// <param name="startImmediately">If set to <c>true</c>, the first frame is played right away. You'll manually need to start the transition otherwise</param>
		/// <param name="forceAudioOn">If set to <c>true</c>, sound left muted (e.g. by a pause before a scene reload) is turned back on</param>
		public void Initialize(MotionComicData comicData, MotionComicController.MotionComicOnScreenMode mode, Color backgroundColor, bool startImmediately = true, bool forceAudioOn = false)
		{	
			data = comicData;
			StopAllCoroutines();

            // prevent the overlay from covering the screen
            foregroundOverlay.gameObject.SetActive(false); 

            data.skin.color = Color.white;

            baseChoiceIndex = 0;

            // clear existing animations
            if (frameAnimators != null)
            {
                for (int i = frameAnimators.Length - 1; i >= 0; --i)
                {
                    if (frameAnimators[i].gameObject != null)
                    {
                        if (Application.isPlaying)
                        {
                            Destroy(frameAnimators[i].gameObject);
                        }
                        else
                        {
                            DestroyImmediate(frameAnimators[i].gameObject);
                        }
                    }
                }
            }

            // create new animator objects
            frameAnimators = new MotionComicFrameAnimator[data.frames.Length];  // create a new array to store frames
			for (int i = 0; i < data.frames.Length; ++i)    // cycle all the frames
			{	
				int animationIndex = GetAnimationIndex(data.skeletonData, data.frames[i].animationName); // find the animation index of the animation we want from the skeleton
				// The bound check uses ">" against the animation count, so an index equal to the
				// count passes here; GetAnimationIndex only ever returns -1 or a real index, so
				// the upper check never fires in practice. A skipped frame leaves a null slot in
				// frameAnimators that later loops index without a null check.
				if (animationIndex < 0 || animationIndex > data.skeletonData.GetSkeletonData(false).Animations.Count)	// if the animation index is wrong
				{
                    Debug.LogError(String.Format("[Motion comic controller] Invalid animation index. Index: {0}", i));
					continue;	// go next
				}
				else	// if the index is correct
				{	
                    frameAnimators[i] = Instantiate(frameAnimatorPrefab);  // create new object
                    string animationName = data.skeletonData.GetSkeletonData(false).Animations.Items[animationIndex].name;
                    frameAnimators[i].gameObject.name = animationName;  // rename the animator with the animation name for debugging purposes
                    
                    frameAnimators[i].Initialize(data.skeletonData, data.skin, animationName);
					
					frameAnimators[i].transform.SetParent(transform);    // attach animator object as child of the Motion Comic controller
                    frameAnimators[i].transform.localPosition = data.frames[i].frameOffset;   // spawn in its expected position
                    frameAnimators[i].transform.localScale = new Vector3(
                        data.frames[i].frameScale.x > 0 ? data.frames[i].frameScale.x : 1,
                        data.frames[i].frameScale.y > 0 ? data.frames[i].frameScale.y : 1,
                        1); // apply expected scaling

                    // add logic to avoid rendering assets that are too large for the screen
                    if ((frameAnimators[i].transform.localScale.y > 1) && data.frames[i].frameNativeSize != Vector2.zero)
                    {
                        int rescaleSteps = 0;
                        // Shrinks oversized frames in 0.5 steps, floored at 0.5, at most 10 times.
                        // Example: native height 300, scaleFactor 2, scale 2 gives 1200 on screen;
                        // on a 1080x1920 screen the limit is 1060, so the scale drops to 1.5 (900)
                        // and the loop stops.
                        while ((data.frames[i].frameNativeSize.y >= 1) && (((data.frames[i].frameNativeSize.y * scaler.scaleFactor) * frameAnimators[i].transform.localScale.y) > Mathf.Min(Screen.height, Screen.width) - 20) && rescaleSteps < 10)
                        {
                            frameAnimators[i].transform.localScale = new Vector3(Mathf.Max(frameAnimators[i].transform.localScale.y - 0.5f, 0.5f), Mathf.Max(frameAnimators[i].transform.localScale.y - 0.5f, 0.5f), 1);
                            // The reduced scale is written back into the frame data, so label
                            // placement and ZoomIn later use the shrunk scale; the data asset is
                            // changed for the rest of the session.
                            data.frames[i].frameScale = new Vector2(frameAnimators[i].transform.localScale.x, frameAnimators[i].transform.localScale.y);
                            rescaleSteps++;
                        }
                    }


                    frameAnimators[i].gameObject.layer = gameObject.layer;   // apply layer for proper camera rendering
                    // A time scale of zero in the data means "unset" and becomes 1. A frame can
                    // therefore never be authored as frozen from the start.
                    frameAnimators[i].animator.timeScale = (data.frames[i].timeScale != 0) ? data.frames[i].timeScale : 1; // default missing time scales to 1
                    frameAnimators[i].animator.loop = data.frames[i].loop;     // apply loop property
                                                                                    // cut time can't be set since it relies on the duration of the animation, which we have yet to initialize
                    frameAnimators[i].gameObject.SetActive(false);   // deactivate for future one-by-one activation

                    if (data.frames[i].frameType == MotionComicData.FrameType.ChoiceInput)
                    {
                        // Choice frames always loop, whatever the data says, so the panel keeps
                        // animating until a choice is confirmed.
                        frameAnimators[i].animator.loop = true;  // any input frame neeeds to loop forever

                        if (data.frames[i].choicesBoxes != null)
                        {
                            frameAnimators[i].choiceHotboxes = new Rect[data.frames[i].choicesBoxes.Length];    // instantiate hotboxes array with an item for each option in the frame
                            for (int j = 0; j < data.frames[i].choicesBoxes.Length; ++j)    // cycle hotboxes
                            {
                                frameAnimators[i].choiceHotboxes[j] = new Rect(data.frames[i].choicesBoxes[j].position, data.frames[i].choicesBoxes[j].size);  // initialize a rect for checking input
                            }
                        }
                    }


                    if (!String.IsNullOrEmpty(data.frames[i].subFrame))    // if a sub-frame is specified
                    {
                        int animationSubindex = GetAnimationIndex(data.skeletonData, data.frames[i].subFrame); // find the animation index of the animation we want from the skeleton
                        if (animationSubindex >= 0 && animationSubindex < data.skeletonData.GetSkeletonData(false).Animations.Count)	// if the animation index is valid
                        {
                            MotionComicFrameAnimator subFrameAnimator_ = Instantiate(frameAnimatorPrefab);  // create new object
                            string subAnimationName = data.skeletonData.GetSkeletonData(false).Animations.Items[animationSubindex].name;
                            subFrameAnimator_.gameObject.name = subAnimationName;  // rename the animator with the animation name for debugging purposes
                            
                            subFrameAnimator_.Initialize(data.skeletonData, data.skin, subAnimationName);
						
                            subFrameAnimator_.transform.SetParent (frameAnimators[i].transform.transform);   // attach sub-frame object as child of its frame
                            // The -0.1 z offset puts the sub-frame in front of its parent frame,
                            // so it draws over it.
                            subFrameAnimator_.transform.localPosition = (Vector3)data.frames[i].subFrameOffset + new Vector3(0f, 0f, -0.1f);    // spawn in its expected position
                            subFrameAnimator_.transform.localScale = Vector3.one;

                            subFrameAnimator_.gameObject.layer = gameObject.layer;   // apply layer for proper camera rendering
						
                        }
                    }
                }
            }

			// This must run after the animators exist, because it rescales the choice hotboxes of
			// every frame.
			SetScreenResolution();	// determine effective screen size to apply for labels to work properly
			lastScreenHeight = Screen.height;	// store this value to restore resolution on screen resize
            // set and initialize default values
            CurrentIndex = -1;
            PreviousIndex = -1;
			
            if (startImmediately)
            {
            	// The -1 target makes the transition follow GetNextIndex from CurrentIndex -1.
            	// That resolves to frame 0, so the first frame goes through the normal transition
            	// path.
            	TransitionToNext(-1, 1);	// load first animation
            }
            // if the script isn't active, activate it - CleanUp() shuts it down when a comic ends
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            if (forceAudioOn)
            {
                AudioHelper.Mute(false);
            }

            // play this comic's background music, if it's specified
            if (!String.IsNullOrEmpty(data.backgroundMusic) && MusicPlayer.instance != null)
            {
                MusicPlayer.instance.FadeInMusic(data.backgroundMusic, data.backgroundMusic_part, 2.5f);
            }

			// apply back ground color to camera/overlay depending on the way the comic is played
			switch(mode)
			{
				case MotionComicOnScreenMode.InGameOverlay:
					// Depth-only clear keeps the game image behind the comic; the tinted
					// Background sprite then supplies the backdrop.
					comicCamera.clearFlags = CameraClearFlags.Depth;	// draw empty space on top of game objects so a different color won't overlap them
					rootObject.transform.Find("Background").gameObject.SetActive(true);	// make this object visible
					rootObject.transform.Find("Background/Sprite").GetComponent<Image>().color = backgroundColor;	// apply background color only within its own 2D overlay
					break;
				case MotionComicOnScreenMode.StandAlone:
					comicCamera.clearFlags = CameraClearFlags.SolidColor;	// draw simple color for camera clear
					comicCamera.backgroundColor = backgroundColor;	// set camera background color
					rootObject.transform.Find("Background").gameObject.SetActive(false);	// hide this object
					break;
			}

			// set internal variable to reference for execution behaviour
			this.mode = mode;
		}
        #endregion // Gestori Interni

		void Update()
		{
			// control on resize of screen to refit overlay
			if(Screen.height != lastScreenHeight)
			{
				lastScreenHeight = Screen.height;
				SetScreenResolution();
			}
			// check if a frame must be interrupted because it has been played for a certain percentage
			if (transitioning == false && cutTime > 0 && CurrentIndex >= 0 && frameAnimators != null && CurrentIndex < frameAnimators.Length && frameAnimators[CurrentIndex].animator.state != null && frameAnimators[CurrentIndex].animator.state.GetCurrent(0) != null && (frameAnimators[CurrentIndex].animator.state.GetCurrent(0).time / frameAnimators[CurrentIndex].animator.state.GetCurrent(0).endTime) >= cutTime)
			{
				// interrupt animation
				frameAnimators[CurrentIndex].animator.timeScale = 0;
				
                // Auto-advance is held back while either RPG conversation side is showing, so an
                // open dialogue box keeps the frozen frame on screen.
                if (data.frames[CurrentIndex].skipMode != MotionComicData.SkipMode.WaitSkip &&
                    !rpgConvoRoot.leftRoot.gameObject.activeSelf && !rpgConvoRoot.rightRoot.gameObject.activeSelf)    // unless this frame requires interaction to finish, switch to the next anyway
                {
                    StartCoroutine(NextFrameDelayed_(CurrentIndex, data.frames[CurrentIndex].waitTimeAfterFinish));
                    // Zeroing cutTime stops Update from starting another delayed advance on every
                    // following tick.
                    cutTime = 0;  // reset timer to prevent infinite loop
                }
			}
		}
		
		public void SetScreenResolution()
		{
            // Integer multiple of the 360 px reference height. Example: 1080 gives 3, 900 gives 2,
            // and anything under 360 gives 0, which the next line raises to 1.
            int displayRatio = Mathf.FloorToInt(Screen.height / (float)REFERENCE_RESOLUTION_H);	// find out whether the overlay is scaled differently than the reference resolution
			scaler.scaleFactor = Mathf.Max(displayRatio, 1);	// artificially scale components - trim below 1x to avoid smudging

            float canvasScale = scaler.GetComponent<Canvas>().transform.localScale.x;    // get scale ratio of the canvas

            // If the canvas scale is at or above displayRatio, or at or below a quarter of it, it
            // is forced to half the ratio. Example: ratio 3 accepts scales between 0.75 and 3
            // exclusive; anything else becomes 1.5.
            if (canvasScale >= displayRatio || canvasScale <= displayRatio * 0.25f)   // apply arbitrary reset if scaling goes berserk
            {
                canvasScale = displayRatio * 0.5f;
            }
			if(frameAnimators != null)
			{
				for (int i = 0; i < frameAnimators.Length; ++i)
				{
					// update choice hotboxes
					if (data.frames[i].frameType == MotionComicData.FrameType.ChoiceInput && frameAnimators[i].choiceHotboxes != null)  // if this frame is an input frame and has defined hotboxes
					{
						for (int j = 0; j < frameAnimators[i].choiceHotboxes.Length; ++j)	// cycle through input boxes
						{
                            // Hotboxes are rebuilt from the unscaled data each time, never from
                            // their current values, so repeated calls do not compound the scaling.
                            frameAnimators[i].choiceHotboxes[j].size = new Vector2(data.frames[i].choicesBoxes[j].size.x * canvasScale, data.frames[i].choicesBoxes[j].size.y * canvasScale);    // scale size of hotbox
                            frameAnimators[i].choiceHotboxes[j].center = new Vector2(data.frames[i].choicesBoxes[j].center.x * canvasScale, data.frames[i].choicesBoxes[j].center.y * canvasScale);   // scale position of hotbox
						}
					}
				}
			}
            
		}

		/// <summary>
        ///  Rimuove tutti i componenti di questo fumetto animato, e ne ripristina lo stato originale
        ///  <remarks>Dovrà essere chiamata da svariati script in ascolto di eventi esterni. Non sarà per ciò più necessario implementare i propri meccanismi di clean up al di fuori di questo script</remarks>
        /// </summary>
		public void CleanUp()
		{
            StopAllCoroutines();
            transitioning = false;  // no transition survives the coroutine stop above
            // Assumes Initialize has run and every slot is filled; a null frameAnimators or a slot
            // left null by a bad animation name throws here.
            for (int i = 0; i < frameAnimators.Length; ++i)
			{
                frameAnimators[i].gameObject.SetActive(false);
			}
            ClearLabels();  // clear graphic labels
            rootObject.SetActive(false);    // hide entire comic
            // The shared material is shared by the frames that use it, so restoring it to white
            // here undoes fades left on it by the last transition.
            frameAnimators[0].renderer.sharedMaterial.color = new Color(1F, 1F, 1F, 1F);
        }
		
		#region Gestori degli Stati Centrali
		
		/// <summary>
		///  Gestisce il cambio del frame mostrato sullo schermo
		/// </summary>
		/// <param name="specificFrame">Natural index of the frame to display. Leave equal to '-1' for consecutive frames</param>
		/// <param name="stopAllCoroutines">If true, will stop all running coroutines in the class before transitioning</param>
        /// <remarks>Called by all other methods to control the current frame</remarks>
		public void NextFrame(int specificFrame = -1, bool stopAllCoroutines = true)
		{
			foregroundOverlay.gameObject.SetActive(false);
			foregroundOverlay.color = Color.clear;
			if(stopAllCoroutines)	// clear coroutines if requested (mainly depending on manual motion comic nudging)
			{
				StopAllCoroutines();
				transitioning = false;
			}
			// An exit-point frame ends the comic after its wait time instead of advancing; the
			// return keeps CurrentIndex on the exit frame.
			if(CurrentIndex != -1 && data.frames[CurrentIndex].frameType == MotionComicData.FrameType.ExitPoint)	// if the last frame played before calling this method was an exit point
			{
				StartCoroutine(DelayedCleanup(data.frames[CurrentIndex].waitTimeAfterFinish));	// hide panel
				return;
			}

			PreviousIndex = CurrentIndex;	// update state
			bool clearAll = false;	// tracks whether or not there is a frame we need to destroy to bring the new one active

            #region Set next Index
            // determine new animation index
			if(specificFrame == -1)	// if we don't want to go to a specific frame
			{
				CurrentIndex = GetNextIndex(CurrentIndex);	// go to next frame in the vector
				// Throws if GetNextIndex ran past the last frame, because data.frames is indexed
				// before the end-of-array check further down.
				clearAll = data.frames[CurrentIndex].clearAllPrevious;
			}
			else	// if we want to go to a specific frame
			{
				int index = GetNextIndex(CurrentIndex);	// determine which frame this frame should be set to
				int lastIndex = CurrentIndex;           // track loops
				bool endReached = false;	// determine when this cycle should end
				if(index >= 0 && index < data.frames.Length)	// if next index is not the last of an animation and within the array bounds
				{
					// Walks the frames between the current one and the target to see whether any
					// of them sets clearAllPrevious, so a jump still clears panels as consecutive
					// playback would. The walk stops at the target, at a clearing frame, or when
					// GetNextIndex stops advancing.
					do	// cycle and check if all intermediate frames destroy all others
					{
						if(data.frames[index].clearAllPrevious)	// check if this frame is a destroyer frame
						{
							clearAll = true;	// set signal
						}
						lastIndex = index;	// update index for loop-detect
						if(index == specificFrame) // check for the right termination condition
						{
							endReached = true;
						}
						index = GetNextIndex(index);	// go to next frame
						if(lastIndex == index)	// we've entered an unbreakable loop because the next index in inaccessible
						{
							endReached = true;	// terminate the loop
						}
					}
					while(clearAll == false && endReached == false);	// until we reach the specified frame or a destroyer frame 
				}
				// The walk only sets clearAll; the target is always taken as given, even if the
				// walk never reached it.
				CurrentIndex = specificFrame;	// finalize target index
				
			}

            #endregion //Set Next Index

            // if the specified index refers to a position at the end of the array
            if (CurrentIndex >= frameAnimators.Length)
            {
                // wrap up the comic
                CleanUp();
                // awake external listeners and inform them that this comic is over
                if (OnCompletion != null)
                {
                    OnCompletion();
                }
                // exit this method
                return;
            }

            // cycle frames to activate the current one
			for (int i = 0; i < frameAnimators.Length; ++i)
			{	
				// unless the frame is active, meant to stay on screen and not to be cleared, activate only the current frame
				if(!(frameAnimators[i].gameObject.activeSelf == true
				     && (data.frames[i].transitionOut == TransitionType.StayOnScreen || data.frames[i].transitionOut == TransitionType.HalfFade)
				     && clearAll == false))
				{
					frameAnimators[i].gameObject.SetActive(i == CurrentIndex);	// activate only the current frame
				}
			}
			SetScreenResolution();	// fit overlay size to current screen dimensions

            // reset animation to assure the right frame is shown for 1-frame animations
			foreach (AtlasAsset atlasAsset in frameAnimators[CurrentIndex].animator.skeletonDataAsset.atlasAssets) {
                if (atlasAsset != null)
                {
                    atlasAsset.Reset();
                }
            }
            frameAnimators[CurrentIndex].animator.skeletonDataAsset.Reset ();
            frameAnimators[CurrentIndex].animator.Initialize(true);    // needs updating to show off the right frame

            // wrap up things specific to the current animation
            if (data.frames[CurrentIndex].startTime > 0)  // if the frame's expected start time is other than zero
            {
                // startTime is a fraction of the track length. Example: 0.25 on an 8 s track
                // starts it at 2 s. It has to come after Initialize, which rebuilds the track.
                frameAnimators[CurrentIndex].animator.state.GetCurrent(0).time = frameAnimators[CurrentIndex].animator.state.GetCurrent(0).endTime * data.frames[CurrentIndex].startTime;    // now in sync, apply expected start time if different from zero (it's a percentage)
            }
            cutTime = data.frames[CurrentIndex].cutTime;  // this value is needed by the update method, don't clear it

            #region Labels Management
            // clear flying labels
            if (!data.frames[CurrentIndex].keepPreviousLabels)
			{
				ClearLabels();      // clear visible labels like caption and speech balloon
			}
			bool labelsMustWait = false;    // used to show the skip prompt in the right order
			if(data.frames[CurrentIndex].labels != null && data.frames[CurrentIndex].labels.Length > 0)  // if this frame has text-based labels
			{
				// Choice frames and NotSkippable frames do not take skip input while their labels
				// are showing.
				bool canSkipLabels = data.frames[CurrentIndex].frameType != MotionComicData.FrameType.ChoiceInput && data.frames[CurrentIndex].skipMode != MotionComicData.SkipMode.NotSkippable;  // only call options must wait for their full animation to play through
				Vector2 frameScale = Vector2.one;
				if(data.frames[CurrentIndex].frameScale != Vector2.zero)    // if scal is defined
				{
					frameScale = data.frames[CurrentIndex].frameScale;  // use defined scale as sizing
				}
				// startIndex 0 plays every label. The callback decides how the frame ends once the
				// last label has faded in.
				StartCoroutine(HandleLabelQueue_(data.frames[CurrentIndex].frameOffset, frameScale,
                												data.frames[CurrentIndex].labels,
                												canSkipLabels && data.frames[CurrentIndex].skipMode != MotionComicData.SkipMode.NotSkippable,	// only skippable labels are called by the label queue routine
                												(skipped) =>	// handle labels call back for NextFrame
                												{	                												
                    // notify the single frame skip if the frame is a dialog frame or a regular frame
                    if (data.frames[CurrentIndex].frameType != MotionComicData.FrameType.ChoiceInput && data.frames[CurrentIndex].skipMode != MotionComicData.SkipMode.NotSkippable)
                    {
                        // move on automatically unless the target frame requires a manual skip
                        if (data.frames[CurrentIndex].skipMode != MotionComicData.SkipMode.WaitSkip)
                        {
							// wait before moving on, unless the skip button was pressed
							if(!skipped)
							{
	                            // Reached only when skipped is false, so the inner conditional
	                            // always picks the frame's wait time.
	                            StartCoroutine(NextFrameDelayed_(CurrentIndex, !skipped ? data.frames[CurrentIndex].waitTimeAfterFinish : 0));
							}
							else
							{
								// A skip during the labels advances straight away at 8x transition
								// speed.
								TransitionToNext (-1, 8f);
							}
                        }
                        else
                        {
							// else, wait for a manual nudge
	                        StartCoroutine(ListenForFrameSkip_(CurrentIndex));
                        }
                    }
                }, 0));
                if (canSkipLabels)   // in any case, unless the comic is dialoguing, allow a frame skip
                {
                    StartCoroutine(ListenForTotalSkip_(CurrentIndex));
                }
                labelsMustWait = true;  // mark that the labels must be waited to finish their job until manual skip is allowed
            }
            // if this frame is not a dialog frame nor a choice frame and there are no labels (meaning there won't be a label queue), add a case for multiple skip types
            else if (data.frames[CurrentIndex].frameType != MotionComicData.FrameType.ChoiceInput && data.frames[CurrentIndex].frameType != MotionComicData.FrameType.ChoiceOutput) 
            {
                StartCoroutine(ListenForFrameSkip_(CurrentIndex));      // listen for a single frame skip
                StartCoroutine(ListenForTotalSkip_(CurrentIndex));      // listen for a skip of the whole comic
            }
            #endregion
            // wait for the animation to finish then play next if the frame
            if (data.frames[CurrentIndex].skipMode != MotionComicData.SkipMode.WaitSkip)
            {
                if (data.frames[CurrentIndex].frameType == MotionComicData.FrameType.ChoiceOutput || data.frames[CurrentIndex].skipMode == MotionComicData.SkipMode.NotSkippable)    // if the frame is a choice output (so it's just a bunch of optional animations tied to the player's choice) or if it just doesn't allow skipping
                {
                    // The handler is added each time this frame is entered and removes itself on
                    // the first completion of this track.
                    frameAnimators[CurrentIndex].animator.state.Complete -= State_Complete;
                    frameAnimators[CurrentIndex].animator.state.Complete += State_Complete;     // move on once the animation completes
                }
                else 
                {
                    if (!labelsMustWait)    // if the frame isn't coupling with a label sequence that would call animation progression, do it
                    {
                        float comicDuration = 1f;
                        // A negative wait time shortens the default 1 s delay. Example: -0.25
                        // gives 0.75 s; -1 or below gives zero or less, so the advance happens on
                        // the next tick.
                        if (data.frames[CurrentIndex].waitTimeAfterFinish < 0)    // if this frame must be waited for manual confirmation (negative wait times act as symbolic values)
                        {
                            comicDuration += data.frames[CurrentIndex].waitTimeAfterFinish;  // add wait time in the negated form (thus creating a subtraction relation) to make sure non-last frames are affected too
                        }
                        StartCoroutine(NextFrameDelayed_(CurrentIndex, comicDuration));  // at the end of each animation, trigger the subsequent one
                    }
                }
            }

            // disable all button handles
            for (int i = 0; i < continueButtons.Length; ++i)
            {
                continueButtons[i].buttonImage.gameObject.SetActive(false);
            }

            // cycle sound array and play sounds
            for (int i = 0; i < data.frames[CurrentIndex].sounds.Length; ++i)
            {
                StartCoroutine(PlaySound(data.frames[CurrentIndex].sounds[i]));
            }
		}

		/// <summary>
		///  Instantly skips to an arbitrary frame, trusting its values for label-spawning and doing nothing else from its sub-routines
		/// </summary>
		/// <returns>The frame.</returns>
		/// <param name="frame">Absolute number of frame to skip</param>
		/// <param name="setCurrentIndex">If set to <c>true</c>, the frame becomes the current one and listens for skips</param>
		System.Collections.IEnumerator InstantFrame(int frame, bool setCurrentIndex)
		{
			// character cleanup
			frameAnimators[frame].gameObject.SetActive(true);
			foreach (AtlasAsset atlasAsset in frameAnimators[frame].animator.skeletonDataAsset.atlasAssets) {
				if (atlasAsset != null)
				{
					atlasAsset.Reset();
				}
			}
			frameAnimators[frame].animator.skeletonDataAsset.Reset ();
			frameAnimators[frame].animator.Initialize(true);    // needs updating to show off the right frame

			// Position character
			frameAnimators[frame].transform.localPosition = data.frames[frame].frameOffset;   // spawn in its expected position

			// Instant apply passed-in time scale
			float cutTime = 1f;
			if (data.frames[frame].cutTime > 0)  // if a valid time is available
			{
				cutTime = data.frames[frame].cutTime;
			}
			// Jumps the track to the cut point, or to its end when cutTime is unset; the time
			// scale of 0 below then holds that pose.
			frameAnimators[frame].animator.state.GetCurrent(0).time = frameAnimators[frame].animator.state.GetCurrent(0).endTime * cutTime; // we can instantly apply the animation to the last possible frame
			// stop character animation after instant advance
			frameAnimators[frame].animator.timeScale = 0;
			
			// hide the character for a moment
			frameAnimators[frame].gameObject.layer = LayerMask.NameToLayer("TransparentFX");   // close it in a layer that is excluded from the targeted camera rendering to hide the object
			// The object spends two rendered frames on a layer the comic camera does not draw, so
			// the stale pose is not seen before the new one appears.
			yield return null;	// wait two frames - Unity retains the coloured frame for an added frame
			yield return null;
			frameAnimators[frame].gameObject.layer = LayerMask.NameToLayer("MotionComic");   // expose the object for the next frame
			
			// setup input listening coroutines
			if(setCurrentIndex)	// keep in mind, not setting the current index will render all coroutines useless - those instant-cut frames MUST be final or the system will break
			{
				if(data.frames[frame].frameType != MotionComicData.FrameType.ChoiceInput)	// unless the frame is a choice frame, start both frame skip and total skip coroutines
				{
					StartCoroutine(ListenForFrameSkip_(frame));
					StartCoroutine(ListenForTotalSkip_(frame));
				}
					
				CurrentIndex = frame;	// needed by some routines, at this stage will no longer be needed since no other frames may be skippable
			}

			// labels
			if(data.frames[frame].labels != null && data.frames[frame].labels.Length > 0)  // if this frame has text-based labels
			{
				Vector2 frameScale = Vector2.one;
				if(data.frames[frame].frameScale != Vector2.zero)    // if scal is defined
				{
					frameScale = data.frames[frame].frameScale;  // use defined scale as sizing
				}
				// Starts at the last label, forced immediate and with skips off, so only the final
				// label of the frame appears and there is no callback.
				StartCoroutine(HandleLabelQueue_(data.frames[frame].frameOffset, frameScale,
												 data.frames[frame].labels, false, null,
												 data.frames[frame].labels.Length - 1,
												 true));
			}

			// if the next appearance of this character is expected to fade in, automatically load the character in the half-fade transition state
			if(data.frames[frame].transitionOut == TransitionType.HalfFade)
			{
				// Pre-applies the curve values at 0.25. That matches a half fade stopped at
				// progress 0.75, where the fade-out evaluates 1 - 0.75.
				Color color = new Color(transitionAlpha_R.Evaluate(0.25f),
				                        transitionAlpha_G.Evaluate(0.25f),
				                        transitionAlpha_B.Evaluate(0.25f),
				                        mode == MotionComicOnScreenMode.InGameOverlay ? transitionAlpha_A.Evaluate(0.25f) : 1f);
				frameAnimators[frame].renderer.material.color = color;
			}
		}

		/// <summary>
		///  Reports the index of the motion comic animation that should follow the current one
		/// </summary>
		/// <returns>The expected next index.</returns>
		/// <param name="fromIndex">Index to be handled as starting point, generally the current index of the frame that will be deactivated)</param>
		public int GetNextIndex(int fromIndex)
		{
			int index = -1;	// index of the next animation
			// nextAnimation lists branch targets by name; the entry picked is LastChoiceIndex - 1,
			// clamped. Example: with 2 names, choice 0 or 1 gives the first name and choice 2 or
			// more gives the second.
			if(fromIndex != -1 && data.frames[fromIndex].nextAnimation != null && data.frames[fromIndex].nextAnimation.Length > 0)	// if this frame requires special settings to spontaneously change
			{
				// If no name matches, the frame returns its own index. Callers treat an index
				// equal to its input as a dead end.
				index = fromIndex;	// stay on the current frame if the wanted animation can't be found
				// cycle all animations
				for(int i = 0; i < this.transform.childCount; ++i)
				{
					// Matches against the controller's child objects, which are named after their
					// animation. The child index only equals the frame index while every frame
					// produced one child and no other children sit in between.
					if(this.transform.GetChild(i).name == data.frames[fromIndex].nextAnimation [Mathf.Clamp(LastChoiceIndex-1, 0, data.frames[fromIndex].nextAnimation.Length - 1)])	// if this is the animation we need to follow the current one
					{
						index = i;	// set refence index
						break;	// finish the cycle
					}
				}
			}
			if (index == -1)	// if the next index has not been set yet, assume the next index as curent + 1 in the array
			{
				if(fromIndex != -1 && data.frames[fromIndex].frameType == MotionComicData.FrameType.ExitPoint)	// if we're leaving the comic, prepare accordingly
				{
					// data.frames.Length is the sentinel that makes NextFrame finish the comic.
					index = data.frames.Length;	// ending index should be placed immediately after the end of the frame sequence
				}
				else	// if this isn't the last frame
				{
					index = fromIndex + 1;	// next frame will be placed right after this one
				}
			}
			return index;	// return corrected index
		}
		
		/// <summary>
		///  Highlights one of the player options by permanently changing the animation skin
		/// </summary>
		/// <param name="choiceIndex">1-Based Index of the wanted choice</param>
		public void HighlightChoice(int choiceIndex)
		{						
			// determine the skin index of the wanted choice
			int actualChoice = baseChoiceIndex + choiceIndex;

			if(data.frames[CurrentIndex].frameType == MotionComicData.FrameType.ChoiceInput)	// only make this frame highlight when it's used for choices
			{
				// highlight choice
				if (actualChoice >= 0 && actualChoice < frameAnimators[CurrentIndex].animator.skeleton.data.skins.Count) {
					// Skin index 0 is the default skin. An out-of-range index also falls back to
					// it, which ConfirmChoice treats as "no choice".
					frameAnimators [CurrentIndex].animator.initialSkinName = frameAnimators [CurrentIndex].animator.skeleton.data.skins.Items [actualChoice].name;
				} else {
					frameAnimators [CurrentIndex].animator.initialSkinName = frameAnimators [CurrentIndex].animator.skeleton.data.defaultSkin.name;
				}
                frameAnimators[CurrentIndex].animator.skeletonDataAsset.Reset ();
				frameAnimators[CurrentIndex].animator.Initialize(true);	// force out an update on neutral state to avoid wrong animations being in place

				// clear frame labels
				choiceLabelsPool_black.ClearAll();
				choiceLabelsPool_white.ClearAll();
				
				// apply label where expected
				int labelIndex = choiceIndex-1;	// convert the 1-based choice into a label index

				if(labelIndex < data.frames[CurrentIndex].choicesLabels.Length)
				{
					PooledObject obj = null;
					// Integer division here, unlike the float division in SetScreenResolution. It
					// gives the same floor for positive heights.
					int displayRatio = Mathf.FloorToInt(Screen.height/REFERENCE_RESOLUTION_H);	// find out whether the overlay is scaled differently than the reference resolution
					float canvasScale = scaler.GetComponent<Canvas>().transform.localScale.x;    // get scale ratio of the canvas
					if(canvasScale >= displayRatio || canvasScale <= (displayRatio*0.25f))   // apply arbitrary reset if scaling goes berserk
					{
						canvasScale = displayRatio*0.5f;
					}
					
					Vector3 myPos = Vector3.zero;
					myPos.x = (data.frames[CurrentIndex].choicesLabels[labelIndex].offset.x + data.frames[CurrentIndex].frameOffset.x) * canvasScale * (data.frames[CurrentIndex].frameScale.x > 0 ? data.frames[CurrentIndex].frameScale.x : 1);
					// Keeps the label 34 units inside the top and bottom edges of the canvas.
					myPos.y = Mathf.Clamp((data.frames[CurrentIndex].choicesLabels[labelIndex].offset.y + data.frames[CurrentIndex].frameOffset.y) * canvasScale * (data.frames[CurrentIndex].frameScale.y > 0 ? data.frames[CurrentIndex].frameScale.y : 1), -scaler.GetComponent<Canvas>().GetComponent<RectTransform> ().sizeDelta.y * 0.5f + 34f, scaler.GetComponent<Canvas>().GetComponent<RectTransform> ().sizeDelta.y*0.5f - 34.0f);	// place caption within vertical reachable placements
										
					if(data.frames[CurrentIndex].choicesLabels[labelIndex].labelType == MotionComicData.LabelType.ChoiceBlack)
					{
						obj = choiceLabelsPool_black.GetItem((this.gameObject), myPos);
					}
					else if(data.frames[CurrentIndex].choicesLabels[labelIndex].labelType == MotionComicData.LabelType.ChoiceWhite)
					{
						obj = choiceLabelsPool_white.GetItem((this.gameObject), myPos);
					}

					// obj stays null for label types other than ChoiceBlack and ChoiceWhite, and
					// this line then throws.
					obj.GetComponent<UI_QuoteBalloon>().label.text = I2.Loc.ScriptLocalization.Get(data.frames[CurrentIndex].choicesLabels[labelIndex].localizedStringID);
				}				
			}			
		}
		
		/// <summary>
		///  Permanently chooses the current option and prepares next animation transition
		/// </summary>
		public void ConfirmChoice()
		{
			// confirm the highlighted choice
			if(data.frames[CurrentIndex].frameType == MotionComicData.FrameType.ChoiceInput && transitioning == false)	// as long as there's no coroutine running on the same task (this method waits for the same routine as the player inputs)
			{
				// set up tranisition to new frame
				int choice = 0;	// temporary storage
	
				// calculate selected choice
				for (int i = 0; i < frameAnimators[CurrentIndex].animator.skeleton.data.skins.Count; ++i)
				{
					// A later match overwrites an earlier one, so if skin names repeat the highest
					// index wins.
					if(frameAnimators[CurrentIndex].animator.initialSkinName == frameAnimators[CurrentIndex].animator.skeleton.data.skins.Items[i].name)	// as long as this skin index refers to an existing skin
					{
						choice = i;	// mark choice
					}
				}
			
				// choice 0 means the default skin is still set, so nothing is confirmed and the
				// frame stays.
				if(choice > 0)	// if a choice has been made (pointing out in the skin array implies skipping the default one at index 0)
				{
					// propagate the exact same choice to all skinned animations
					for(int i = 0; i < frameAnimators.Length; ++i)
					{
						if(data.frames[i].skinned == true)	// apply change only to skinned animations
						{
							frameAnimators[i].animator.initialSkinName = frameAnimators[CurrentIndex].animator.skeleton.data.skins.Items[choice].name;	// override initial skin with selected one
						}
					}
					LastChoiceIndex = choice;
				
					// trigger transition / frame change and skip iteration
					TransitionToNext(-1, (data.frames[CurrentIndex].transitionSpeedMultiplier > 0) ? data.frames[CurrentIndex].transitionSpeedMultiplier : 1);

                    // store particularly important choices in user's game session
                    try
                    {
                        // Stores the choice relative to this frame's skin pair. Example: with base
                        // 2 and skin 3, the stored value is 1.
                        GameFlow.CurrentSession.MotionComicChoices[data.frames[CurrentIndex].animationName] = (choice - baseChoiceIndex);
                    }
                    catch (System.NullReferenceException e)
                    {
                        // print a warning
                        Debug.LogWarning("Someting is wrong with game session!" + e.Message);
                    }
                    // Moves the next choice frame on to the next pair of skins.
                    baseChoiceIndex += 2;
				}

                // reset labels
                choiceLabelsPool_black.ClearAll();
                choiceLabelsPool_white.ClearAll();
			}
		}
			
		/// <summary>
		///  Spawns a caption label by taking it out from a pool only used for this purpose
		/// </summary>
		/// <returns>The caption</returns>
		/// <param name="stringID">IDUsed to convert id into text</param>
		/// <param name="color">Color of text</param>
		/// <param name="position">Position of text</param>
		/// <param name="delay">Spawn Delay</param>
		/// <param name="forceImmediate">Force instant spawn</param>
		public IEnumerator ShowCaption_(string stringID, Color color, Vector2 position, float delay, bool forceImmediate, UnityEngine.Font fontOverride = null)
		{
			if (forceImmediate == false)
			{
				yield return new WaitForSeconds(delay);
			}
			PooledObject label = captionLabelsPool.GetItem (gameObject, Vector3.zero);
			label.GetComponent<RectTransform> ().anchoredPosition = position;				
			string labelText = null;
			labelText = I2.Loc.ScriptLocalization.Get (stringID);
            if (fontOverride != null)
            {
                label.GetComponent<Text>().font = fontOverride;
                label.GetComponent<Text>().fontSize = 8;
            }
            else
            {
                label.GetComponent<Text>().font = defaultFont_caption;
                label.GetComponent<Text>().fontSize = 20;
            }
			// A missing translation shows the ID wrapped in "!", so untranslated keys stand out on
			// screen.
			label.GetComponent<Text> ().text = (!string.IsNullOrEmpty (labelText)) ? labelText : "!" + stringID + "!";
			label.GetComponent<Text>().color = new Color(color.r, color.g, color.b, 0);
			
			float alpha = 0.0f;
			while(alpha < 1.0f)
			{
				// Fades in over 0.5 s at any frame rate.
				alpha += Time.deltaTime * 2.0f;
				label.GetComponent<Text>().color = new Color(color.r, color.g, color.b, Mathf.Min (alpha, 1.0f));	// fade in text while attach it
				yield return null;
			}
		}

		/// <summary>
		///  Spawns a Balloon label by taking it out from it dedicated pool
		/// </summary>
		/// <returns>The baloon text</returns>
		/// <param name="frameOffset">Offset of the frame this balloon belongs to</param>
		/// <param name="frameScale">Scale of the frame this balloon belongs to</param>
		/// <param name="labelInfo">Information on the label to draw</param>
		/// <param name="forceImmediate">If set to <c>true</c>, bypass delay at instantiation</param>
		/// <param name="OnFadedIn">Custom callback</param>
		public IEnumerator ShowBaloonText_(Vector2 frameOffset, Vector2 frameScale, LabelInfo labelInfo, bool forceImmediate, System.Action OnFadedIn)
		{            
			// load skeleton data
			string jsonData = frameAnimators[CurrentIndex].animator.skeletonDataAsset.skeletonJSON.text;
			JSONNode jsonNode = JSON.Parse(jsonData);
			
			// extract skeleton information (we need its width and height)
			JSONNode skeletonNode = jsonNode["skeleton"];
			JSONArray bones = jsonNode["bones"].AsArray;
			JSONNode animations = jsonNode["animations"];
			
			// temporary storage for positions
			float startingX = 0;
			float startingY = 0;
			float offsetX = 0;
			float offsetY = 0;
			
			foreach (JSONNode bone in bones)
			{
				if(bone["name"].Value == labelInfo.boneID)	// if this is the bone we want
				{
					startingX = bone["x"].AsFloat;	// store initial position
					startingY = bone["y"].AsFloat;
				}
			}
			
			float delay = 0;
			// Looks up the animation by the animator object's name, which Initialize sets to the
			// animation name.
			JSONNode currentAnimation = animations[frameAnimators[CurrentIndex].name];	// determine which animation is specified in the label
			if(currentAnimation != null)	// if the end-user did it's job right and we got a valid animation
			{
				JSONNode leBones = currentAnimation["bones"];
				if(leBones[labelInfo.boneID] != null)
				{
					JSONArray translate = leBones[labelInfo.boneID]["translate"].AsArray;	// store translate keyframes (though they're not entirely trustworthy)
					
					// Only the last translate keyframe is kept. An explicit label delay overrides
					// the keyframe time.
					foreach(JSONNode kvp in translate)
					{
						if(labelInfo.delay == 0.0f)  // without an explicit delay, use the keyframe timing
						{
							delay = kvp["time"].AsFloat;
						}
						else
						{
							delay = labelInfo.delay;
						}
						// store generic translate shift
						offsetX = kvp["x"].AsFloat ;
						offsetY = kvp["y"].AsFloat ;
					}
				}
			}
			
			// A zero from the keyframes falls back to the label's delay, which may itself be 0.
			if(delay == 0.0f)	// if we couldn't read the animation data, at least take the delay from the editor side
			{
				delay = labelInfo.delay;	// update delay value
			}
			
			// calculate label offset percentage
			float width = skeletonNode["width"].AsFloat ;
			float height = skeletonNode["height"].AsFloat ;
			// Expressed as a fraction of half the skeleton size and multiplied back below, so the
			// result is the raw bone position. A width or height of 0 gives NaN or infinity.
			float relativePos_x = (startingX+offsetX)/(width*0.5f);
			float relativePos_y = (startingY+offsetY)/(height*0.5f);
			
			// wait for the label delay to expire
			if(labelInfo.immediate == false && forceImmediate == false)
			{
				yield return new WaitForSeconds(delay);
			}
			// spawn label
			PooledObject label = null;
			switch(labelInfo.labelType)
			{
			case MotionComicData.LabelType.Baloon:
				label = baloonLabelsPool.GetItem((this.gameObject), Vector3.zero);
				break;
			case MotionComicData.LabelType.ChoiceBlack:
				label = choiceLabelsPool_black.GetItem((this.gameObject), Vector3.zero);
				break;
			case MotionComicData.LabelType.BaloonScream:
				label = baloonLabelsPool_bold.GetItem((this.gameObject), Vector3.zero);
				break;
			default:
				label = baloonLabelsPool.GetItem((this.gameObject), Vector3.zero);
				break;
			}
			if(labelInfo.overrideFont != null)	// if an override font is suggested
			{
				label.GetComponent<UI_QuoteBalloon>().label.font = labelInfo.overrideFont;	// set the clone's font to override it from the globally used one
			}
			else if(labelInfo.labelType == MotionComicData.LabelType.Baloon)	// since default label won't get any kind of overriding from clones, only the prefabs can be edited
			{
				label.GetComponent<UI_QuoteBalloon>().label.font = defaultFont_balloon;	// use the default balloon font if no other font is hinted
			}
			// position label
			label.GetComponent<RectTransform>().anchoredPosition = new Vector2(relativePos_x  * (width * 0.5f) + labelInfo.offset.x + frameOffset.x, relativePos_y * (height * 0.5f) + labelInfo.offset.y + frameOffset.y);
			
			// set label text
			string labelText = null;
			{
				labelText = ScriptLocalization.Get(labelInfo.localizedStringID);
			}
			label.GetComponent<UI_QuoteBalloon>().label.text = (!String.IsNullOrEmpty(labelText)) ? labelText : "!" + labelInfo.localizedStringID + "!";	// put placeholder in case no valid text can be found

			// make sure it's invisible
			label.GetComponent<UI_QuoteBalloon>().label.color = new Color(labelInfo.color.r, labelInfo.color.g, labelInfo.color.b, (labelInfo.immediate ? 1 : 0));
			
			// pass for a frame to allow Unity to update RectTransforms and properly call SetPointer afterward
			yield return null;
			if(labelInfo.labelType != MotionComicData.LabelType.ChoiceBlack)    // don't get pointers for black labels - they're not supposed to be attached to other points
			{
				label.GetComponent<UI_QuoteBalloon>().SetPointer(Vector2.zero, Vector2.down, scaler.scaleFactor);   // point balloon toward skeleton node anyway for better parallelism
			}
			
			// fade in label
			float alpha = 0.0f;
			while(alpha < 1.0f && labelInfo.immediate == false)
			{
				alpha += Time.deltaTime * 2.0f;
				label.GetComponent<UI_QuoteBalloon>().label.color = new Color(labelInfo.color.r, labelInfo.color.g, labelInfo.color.b, Mathf.Min (alpha, 1.0f));	// fade in text while attach it
				// A lerp with t = 1 always gives the end point, so the label is moved straight to
				// its final position on each fade step. This position is not the one set before
				// the fade.
				label.GetComponent<RectTransform>().anchoredPosition = new Vector2(Mathf.Lerp(startingX, startingX + offsetX + labelInfo.offset.x + frameOffset.x, 1.0f), Mathf.Lerp(startingY, startingY + offsetY + labelInfo.offset.y + frameOffset.y, 1.0f));	// force pointing at the end of the animation since it's normally revealed instantly

				yield return null;
			}
			
			// if the system reached this point, #label balloon has faded in correctly
			if(OnFadedIn != null)		// send its event
			{
				OnFadedIn ();
			}
			
			// wrap up
			if(labelInfo.timedDisappear > 0)	// if this label has a maximum limit time
			{
				StartCoroutine(DelayedLabelClear(label, labelInfo.timedDisappear));	// clear label from screen after the time expires
			}
		}

		/// <summary>
		///  Centralized Switch used to call the right sub-routines to fade in labels and check their frame skipping
		/// </summary>
		/// <returns>The label queue.</returns>
		/// <param name="frameOffset">Offset of the frame these labels belongs to</param>
		/// <param name="frameScale">Scale of the frame these labels belongs to</param>
		/// <param name="labels">Array of label definitions</param>
		/// <param name="allowSkip">Should we permit the player to skip the frame from within this cycle?</param>
		/// <param name="OnFinish">Callback triggered when the listing is completed, but the frame is still in place and could be skipped</param>
		public IEnumerator HandleLabelQueue_(Vector2 frameOffset, Vector2 frameScale, LabelInfo[] labels, bool allowSkip, System.Action<bool> OnFinish, int startIndex = 0, bool forceImmediate = false)
		{
			// Labels wait for any ongoing transition, so they do not appear on the frame being
			// faded out.
			while (transitioning == true) {
				yield return null;
			}
			bool skipped = false;	// tracks if we're out of the loop because the player wanted to skip something
			for(int i = startIndex; i < labels.Length; ++i)
			{
				float timeToWait = 0;
				
				switch(labels[i].labelType)	// display according to label type
				{
					case MotionComicData.LabelType.Baloon:
					case MotionComicData.LabelType.BaloonScream:
					case MotionComicData.LabelType.ChoiceBlack:	// Choice albels appear with a specific script
						// A single skip press ends the wait only; the balloon keeps fading in by
						// itself.
						bool waitFadeIn = true;	// we need some type of flag to check if the balloon has finished fading in, otherwise allowing skip would immediately skip the fade and just instantly show the label, with no transition
						timeToWait = 0;	// use balloons's duration trackers to check when the skip key can be pressed
						StartCoroutine(ShowBaloonText_(frameOffset, frameScale, labels[i], forceImmediate, () => { 	// encapsulate method
                            waitFadeIn = false; // close fade trap                        
                            }));
						while(waitFadeIn == true && (allowSkip == false || ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_SKIP_SINGLE) == false))
						{
							yield return null;
						}
						
						break;
                    case MotionComicData.LabelType.RPGConvo:
                        timeToWait = 0;
                        // Once a conversation label is reached, skips stay off for the rest of
                        // this queue, including its skipped flag.
                        allowSkip = false; // don't allow skips
                        MotionComicRPGConvo.RPGCOnvoData[] convoData = new MotionComicRPGConvo.RPGCOnvoData[1]; // create single instance conversation
                        convoData[0].left = labels[i].rpgConvo_leftPosition;
                        convoData[0].localizedTextID = labels[i].localizedStringID;
                        convoData[0].portraitID = labels[i].rpgConvo_portraitID;
                        bool waitConvo = true;
                        rpgConvoRoot.Show(convoData, () =>  // show conversation and wait for it to return a complete event
                        {
                            waitConvo = false;                                                       
                        });

                        while (waitConvo) // wait for conversation to finish
                        {
                            yield return null;
                        }
                        break;
                default:    // caption label
						StartCoroutine(ShowCaption_(labels[i].localizedStringID, labels[i].color, labels[i].offset + frameOffset, labels[i].delay, forceImmediate, labels[i].overrideFont)); // spawn caption and keep going            
						timeToWait = CAPTION_WAIT_TIME;
						
						break;
				}
                
				// wait a bit before going to the next label
				float elapsedTime = 0;
				// The extra yield keeps the skip press that ended the fade-in wait from being read
				// again in the same tick.
				yield return null;
				while (elapsedTime <= timeToWait && (allowSkip == false || (transitioning == false && ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_SKIP_SINGLE) == false)))	// until enough time has passed
				{
					elapsedTime += Time.deltaTime;              // track elapsed time
					yield return null;
				}
				if (allowSkip && ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_SKIP_SINGLE))	// if the skips have been allowed and the player pressed the key
				{
					// label skipping is handled in a special way by NextFrame calls to avoid problems in connecting callbacks and keeping the stack safe - we just need to inform NextFrame that we got up to here and we won't involve our labels
					skipped = true;	// set flag
				}
				
				// The last label stays on screen after the queue ends; the earlier ones are
				// cleared before the next appears.
				if(i < labels.Length-1)	// if this isn't the last label to visualize
				{
					// clear labels before moving to next one
					ClearLabels();
				}
				
			}
					
			// after the labels cycle is over, call the completion calls
			if(OnFinish != null)
			{
				OnFinish(skipped);
			}
		}

		/// <summary>
		///  Gets rid of all the labels in their respective pools
		/// </summary>
		void ClearLabels()
		{
			for(int i = 0; i < baloonLabelsPool_bold.transform.childCount; ++i)
			{
				// DestroyPooled is assumed to leave the child in place under the pool, otherwise
				// indexing while the loop runs would skip entries. Choice pools are not cleared
				// here.
				baloonLabelsPool_bold.transform.GetChild(i).GetComponent<PooledObject>().DestroyPooled();
			}
			for(int i = 0; i < captionLabelsPool.transform.childCount; ++i)
			{
                captionLabelsPool.transform.GetChild(i).GetComponent<PooledObject>().DestroyPooled();
			}
			for(int i = 0; i < baloonLabelsPool.transform.childCount; ++i)
			{
                baloonLabelsPool.transform.GetChild(i).GetComponent<PooledObject>().DestroyPooled();
            }

		}
		
		/// <summary>
		///  Clears a label after a certain time period
		/// </summary>
		/// <returns>The label clear.</returns>
		/// <param name="labelObj">Label object to remove</param>
		/// <param name="delay">Delay to expire</param>
		IEnumerator DelayedLabelClear(PooledObject labelObj, float delay)
		{
			yield return new WaitForSeconds(delay);
			
			// A label already returned to the pool by ClearLabels is inactive and is left alone.
			if (labelObj != null && labelObj.gameObject.activeSelf) {
				labelObj.DestroyPooled();
			}
		}
      			
		public void FlashEffect(float duration, bool overlay = true, Color? color = null)
		{
			StartCoroutine(FlashEffect_(duration, overlay, color ?? Color.white));
		}	
		
		/// <summary>
		///  Determines the animation index from a passed-in animation name. -1 on error
		/// </summary>
		/// <returns>The animation index.</returns>
		/// <param name="skeletonData">Skeleton data container.</param>
		/// <param name="animationName">Animation name.</param>
		int GetAnimationIndex(SkeletonDataAsset skeletonData, string animationName)
		{
			int index = -1;
			// Returns the position in the skeleton's animation list, the same index
			// Animations.Items uses in Initialize.
			foreach (Spine.Animation animation in skeletonData.GetSkeletonData(false).animations) {
				index++;
				if(animation.name == animationName)			// as soon as we found the animation we were looking for, leave the cycle
				{
					return index;
				}
			}
			// invalid selection
			return -1;
		}
		#endregion

		#region Coroutines and Event Handlers
		/// <summary>
		///  Triggered by the animation controller upon a loop being complete. When executed, this method will cycle to the next frame after a certain time.
        ///  Works only if wait time is positive (or zero, in such a case this method's call will be delayed of a frame to be safe)
		/// </summary>
		/// <param name="state">Source of the response.</param>
		/// <param name="trackIndex">Track index of the targeted animation.</param>
		/// <param name="loopCount">Loop count of the targeted animation.</param>
		private void State_Complete(Spine.AnimationState state, int trackIndex, int loopCount)
		{	
			// Runs once per subscription, and only advances if the track belongs to the current frame.
			state.Complete -= State_Complete;
			if (CurrentIndex < 0 || CurrentIndex >= frameAnimators.Length || frameAnimators[CurrentIndex].animator.state != state)
			{
				return;
			}
			StartCoroutine(NextFrameDelayed_(CurrentIndex, data.frames[CurrentIndex].waitTimeAfterFinish));
		}
		
		/// <summary>
		///  Detects if the player is willing to skip just the currenly running frame and skips it
		/// </summary>
		/// <returns>The frame skip.</returns>
		/// <param name="callingFrameIndex">Index of the calling frame.</param>
		IEnumerator ListenForFrameSkip_(int callingFrameIndex)
		{
			yield return null;	// wait a frame

			if(data.frames[callingFrameIndex].skipMode == MotionComicData.SkipMode.WaitSkip)	// make continue button visible if we expect manual progression
			{	
				// determine icon based on platform
				string platform = "pc"; // default
				// Any player on joypad 1 or 2 gets the "xbox" prompt; everyone else gets "pc".
				if(CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER) == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1 // Xbox1
				   || CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER) == CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2) // Xbox2
				{
					platform = "xbox";
				}
				for(int i = 0; i < continueButtons.Length; ++i)	// cycle buttons and look out for platform-dependant one
				{
					continueButtons[i].buttonImage.gameObject.SetActive(continueButtons[i].platform == platform);	// switch only buttons valid for this platform on
					if(continueButtons[i].buttonImage.gameObject.activeSelf)    // if this button is active, mark it as the one to use for intochoice animation
					{
						// configure animations - this is a one-time per-frame trigger to set the animation to index 1 (the animated version)
						continueButtons[i].buttonImage.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
					}
				}
			}

			while(CurrentIndex == callingFrameIndex)	// loop until the current frame corresponds to the one that called the routine
			{
				// Skips are ignored during a transition, so one press cannot start a second one.
				if(transitioning == false && ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_SKIP_SINGLE) && data.frames[CurrentIndex].skipMode != MotionComicData.SkipMode.NotSkippable)	// while the frame is being played, check for skip input
				{
					int targetFrame = GetNextIndex(CurrentIndex);	// used as skip target
					int specialWindow = -1;	// always assume there's no frame belonging to a skipping window ahead than the current one

					List<int> skipFrames = new List<int>();	// stores all the frames to instant play before actually kicking in
                    
                    // A FrameWindow frame collects the run of following window frames to play
                    // instantly, stopping at the first frame that is not in the window.
                    if(data.frames[CurrentIndex].skipMode == MotionComicData.SkipMode.FrameWindow)	// if this frame is a window, check if there're any other frames belonging to the same window
					{
						// skip all frames and go to the first available one
						skipFrames.Add (CurrentIndex);	// first target frame is the current one
						while(targetFrame < data.frames.Length && specialWindow == -1 && targetFrame != -1)	// check for special frames and exit at the end of the frame chain
						{
							if(data.frames[targetFrame].skipMode != MotionComicData.SkipMode.FrameWindow)    // if this is the first frame that doesn't belong to the current skip window
							{
								specialWindow = targetFrame;    // this is the frame we need to skip to
							}
							else
							{
								skipFrames.Add (targetFrame);	// declare this frame as instant-played
								int nextFrame = GetNextIndex(targetFrame);	// check for the next frame and break from the loop in case we're stuck at the end of the panel array
								if(nextFrame == targetFrame)	// determine if the panel array index got stuck
								{
									targetFrame = -1;	// we can consider this a special frame - it's at the end of the animation
								}
								else
								{
									targetFrame = nextFrame;	// go to next frame that belongs to the same window and is in line
								}
							}
						}
					}

					if(specialWindow != -1)	// if we have found any transitioning frame in our queue
					{
						// stop other NextFrame calls
						StopAllCoroutines();
						for(int i = 0; i < skipFrames.Count; ++i)	// cycle all the skipped frames and play them
						{
							StartCoroutine(InstantFrame(skipFrames[i], false));	// play up frame in the skip window - make it final since it's just a starting point and next calls will be scoped this frame
						}
						StartCoroutine(InstantFrame(specialWindow, true));	// special frame carries NextFrame forward somehow
						transitioning = false;		// we can't transition if we've just smashed the transition in the face - they're either all instant or nothing
						cutTime = 0;
					}
					else
					{
						// specialWindow is always -1 here, so the skip goes to the next frame at
						// 8x speed.
						TransitionToNext(specialWindow, 8f);	// go to the next frame with skipping speed
					}
					yield break;	// terminate loop here
				}
				// condition added to assure long fade-ins get interrupted when skipped - pausing/unpausing may cause hiccups in ongoing transitions, so we want to check when it's safe to restore it to normal
				if(Time.timeScale == 0)
				{
					Time.timeScale = 1;
				}
				yield return null;
			}
		}
		
		/// <summary>
		///  Detects if the player is willing to skip the entire comic and skips to the end
		/// </summary>
		/// <returns>The listening for total skipping.</returns>
		/// <param name="callingFrameIndex">Index of the calling frame.</param>
		IEnumerator ListenForTotalSkip_(int callingFrameIndex)
		{			
			yield return null;	// wait a frame, if there's something ongoing it's now terminated
			
			while(CurrentIndex == callingFrameIndex)	// loop until the current frame corresponds to the one that called the routine
			{
                if (ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_SKIP_TOTAL))
                {
                    // find the next input frame in the set
                    int choiceFrame = -1;	// always assume there's no choice frame ahead of the current one
                    for(int i = 0; i < data.frames.Length && choiceFrame == -1; ++i)	// check for special frames and exit at the end of the frame chain
                    {
                        // Only choice frames after the current one count, so a total skip never
                        // rewinds.
                        if(data.frames[i].frameType == MotionComicData.FrameType.ChoiceInput && i > CurrentIndex)	// if this is the first choice frame after the current one
                        {
                            choiceFrame = i;
                        }
                    }

					if(choiceFrame != -1)	// if we've found any transitioning frame in our queue
					{
						// Jumps with no transition, so the target's colour is forced to opaque
						// white below in case a fade had darkened it.
						NextFrame(choiceFrame, true);	// jump to said frame stopping all the labelling
						// - apply a method-free colorization to this final string at instantiation to make sure any ongoing lab output is trashed
						if(!data.frames[CurrentIndex].instantiateMaterial)
						{
							frameAnimators[CurrentIndex].renderer.sharedMaterial.color = new Color(1F, 1F, 1F, 1F);
						}
						else
						{
							frameAnimators[CurrentIndex].renderer.material.color = new Color(1F, 1F, 1F, 1F);
						}
					}
					else
					{
						// Here listeners are told before CleanUp; the other exit paths clean up
						// first.
						if(OnCompletion != null)
						{
							OnCompletion();
						}
						CleanUp();
					}
                }
                yield return null;
			}
		}
		
		/// <summary>
		///  Works like ListenForChoiceInput_() with some alternated things to assure the user that it must do something to make it work
		/// </summary>
		/// <returns>The input aid.</returns>
		/// <param name="callingFrameIndex">Index of the calling frame.</param>
		/// <param name="invertInput">Enable input invertion so the skin choice in inverted</param>
		/// <param name="invertDefault">If set to <c>true</c> start the highlight on frame 2 to swap the next trigger</param>
		[Obsolete("Le scelte non vengono più effettuate")]
		IEnumerator ChoiceInputAid(int callingFrameIndex, bool invertInput = false, bool invertDefault = false)
		{
			// set up default for this mechanic
			HighlightChoice((invertDefault == false) ? 1 : 2);	// highlight skin/choice 1
			
			// let the game highlight the option, then move to the right one
			int repetitions = 0;
			while(CurrentIndex == callingFrameIndex && repetitions < 5)
			{
				// Alternates 2,1,2,1,2 over about 3.5 s, then hands over to input listening.
				HighlightChoice(((repetitions+2)%2) + 1);	// determine which of the two options should be highlighted
				repetitions++;	// track iteration
				yield return new WaitForSeconds(0.7f);	// timer - shows one option, then the other
			}
			
			// if the player is still on the same frame, put that marker into listening
			StartCoroutine(ListenForChoiceInput_(callingFrameIndex, invertInput, invertDefault));
		}
		
		/// <summary>
		///  Handles the process that checks the choice input and the layout
		/// </summary>
		/// <returns>The for input.</returns>
        /// <param name="callingFrameIndex">Index of the calling frame.</param>
        /// <param name="invertInput">Enable input invertion so the skin choice in inverted</param>
        /// <param name="invertDefault">If set to <c>true</c> start the highlight on frame 2 to swap the next trigger</param>
        [Obsolete("Le scelte non vengono più effettuate")]
        IEnumerator ListenForChoiceInput_(int callingFrameIndex, bool invertInput = false, bool invertDefault = false)
		{
			// set up default for this mechanic
			HighlightChoice((invertDefault == false) ? 1 : 2);	// highlight skin/choice 1

			int passedFrames = 0;		// track a number of frame to assure a little gap between the player's key and the choice
			
			Vector3 lastMousePos = Input.mousePosition;	// used to track mouse movements and improve responsiveness
			int lastHighlightedBox = 0;	// used for hotboxes - avoid hightlight if the same hotbox is continuously hovered
			
			while(CurrentIndex == callingFrameIndex)	// loop until the current frame corresponds to the one that called the routine
			{
				// Left or up selects choice 1; right or down selects choice 2. The 0.25 dead zone
				// ignores small stick drift.
				if(Input.GetAxis(CONTROLLERNAME_AXIS_X) < -0.25f || Input.GetAxis(CONTROLLERNAME_AXIS_Y) > 0.25f)	// check controller (north-left means 1 - notice the reverse numeric trigger here to avoid inconsistency)
				{
					HighlightChoice((invertInput == false) ? 1 : 2);	// highlight choice, invert if specified
				}
				else if(Input.GetAxis(CONTROLLERNAME_AXIS_X) > 0.25f || Input.GetAxis(CONTROLLERNAME_AXIS_Y) < -0.25f)	// check controller (south-right means 2)
				{
					HighlightChoice((invertInput == false) ? 2 : 1);	// highlight choice, invert if specified
				}
				else if(Input.mousePosition != lastMousePos && frameAnimators[CurrentIndex].choiceHotboxes != null)	// check mouse - do compute it only if the mouse moved
				{
					for (int i = 0; i < frameAnimators[CurrentIndex].choiceHotboxes.Length; ++i) 
					{
						if(frameAnimators[CurrentIndex].choiceHotboxes[i].Contains(comicCamera.ScreenToWorldPoint(Input.mousePosition)))	// if the mouse pointer is hovering over ones of the defined rectangles
						{
							// Hotbox i maps to choice i + 1, because choices are 1-based.
							int newValue = i + 1;	// avoid zero here since zero is reserved for choice end
							if(newValue != lastHighlightedBox)	// highlight box only if the hover index differs from last highlight
							{
								HighlightChoice(newValue);   // call for the highlight
								lastHighlightedBox = newValue;  // track last highlight to avoid useless computations
							}
						}
					}
				}
				lastMousePos = Input.mousePosition;	// drop reference

				// polling input this way may be inconsistent according to the druation of this animationL since we don't need to update it, we can just stop its rendition and just choose one near its end
				if(Input.GetButtonDown(CONTROLLERNAME_CONFIRM) || Input.GetButtonDown(CONTROLLERNAME_CONFIRM_ALT_KEYBOARD) || Input.GetButtonDown(CONTROLLERNAME_CONFIRM_ALT_JOY1))	// if the player confirms with a specifically intended button
				{
					// The first tick is ignored, so the press that led to this frame cannot
					// confirm a choice straight away.
					if(passedFrames >= 1)	// if at least one frame has been played
					{
						ConfirmChoice();	// confirm current choice
					}
				}
				passedFrames++;	// track frames
				yield return null;
			}		
		}
		
		/// <summary>
		///  Delays a call to the frame cycle method and assures it's called once
		/// </summary>
		/// <returns>The delay.</returns>
		/// <param name="callingFrameIndex">Calling frame index.</param>
		/// <param name="delay">Delay to expire before cycling.</param>
		IEnumerator NextFrameDelayed_(int callingFrameIndex, float delay)
		{
			float elapsedTime = 0;	// keep track of elpased delay
			// Ends early if the frame changes. The check below then blocks the advance, because
			// elapsedTime is still short.
			while(CurrentIndex == callingFrameIndex && elapsedTime < delay)
			{
				elapsedTime += Time.deltaTime;	// update timer
				yield return null;
			}
			// A delay of 0 or less passes at once, without waiting a tick.
			if(elapsedTime >= delay)	// if passed time is equal or gretaer than the delay
			{	
				TransitionToNext(-1, (data.frames[CurrentIndex].transitionSpeedMultiplier > 0) ? data.frames[CurrentIndex].transitionSpeedMultiplier : 1);	// start transition to next frame
			}
		}

		/// <summary>
		///  Calls the transition to next called debouncing invalid calls
		/// </summary>
		/// <param name="specificFrame">Specific frame to jump to</param>
		/// <param name="speedMultiplier">Speed factor</param>
		public void TransitionToNext(int specificFrame = -1, float speedMultiplier = 1f)
		{
			// This is the only guard against starting two transitions. Unlike NextFrame, later
			// skip listeners stop coroutines without resetting the flag, so the coroutine resets
			// it itself when it finishes.
			if(transitioning == true)	// if we're currently transitioning already
			{
				return;	// skip everything
			}

			StopAllCoroutines();	// stop all other routines trying to transition (it happens when jumping off a frame)
			
			StartCoroutine(TransitionToNext_(specificFrame, speedMultiplier));	// now we can safely start transitioning, we have checked for the stopped routines and the execution with this one is safe
		}
			
		/// <summary>
		///  Routine used to handle frame transitioning (fade and so)
		/// </summary>
		/// <returns>The to next.</returns>
		/// <param name="specificFrame">Index of specific frame to jump to. Leave -1 for array-wise transition to next one</param>
		/// <param name="speedMultiplier">Multiplier of the transition speed</param>
		IEnumerator TransitionToNext_(int specificFrame = -1, float speedMultiplier = 1)
		{	
			if(transitioning == true)	// if we're currently transitioning already
			{
				yield break;	// skip everything
			}
			transitioning = true;			// assert transition flag
			
			int nextIndex = specificFrame;	// next frame index, can be jumped to alter nextAnimation value in the editor panel
			if(specificFrame == -1)	// if there's no hard-selected frame to transition to
			{
				nextIndex = GetNextIndex(CurrentIndex);	// obtain next frame for CurrentIndex
			}
			
			float transitionProgress = 0;	// marks how much the transition has been played
			MotionComicFrameAnimator currentSubframe = null;
			MotionComicFrameAnimator nextSubframe = null;
			int spineSyncCounter = 0;
			Vector3 originalSubframePos = Vector3.zero;
			
			#region Transition Out
			bool lastFrame = false;		// used to track last frame istances, and to command additional actions
			if(nextIndex >= data.frames.Length)	// if we're skipping to the last(ish) frame
			{
				// The final exit runs at 0.75x speed. Example: at multiplier 1 the fade-out takes
				// about 0.67 s instead of 0.5 s.
				speedMultiplier *= 0.75f;	// slow down the transition a bit
				lastFrame = true;
			}

			// used to gradually fade back the fullscreen color to the normal one
			float startingA = backgroundOverlay.color.a;
			while(transitionProgress < 1)
			{
				// At multiplier 1 the progress fills in 0.5 s.
				transitionProgress += Time.deltaTime * 2 * speedMultiplier;	// update transition completion progress
				if(transitionProgress > 1)
				{
					transitionProgress = 1;
				}
				
				if(CurrentIndex >= 0 && CurrentIndex < data.frames.Length)
				{
					#region Main Frame Transition
					switch(data.frames[CurrentIndex].transitionOut)
					{
						case TransitionType.Fade:
						case TransitionType.HalfFade:	// add more case to this switch to provide transition behaviours
								// apply white icon color to animation
								Color fadeColor = new Color(transitionAlpha_R.Evaluate(1-transitionProgress), transitionAlpha_G.Evaluate(1-transitionProgress), transitionAlpha_B.Evaluate(1-transitionProgress), mode == MotionComicOnScreenMode.InGameOverlay ? transitionAlpha_A.Evaluate(1-transitionProgress) : 1f);
								if(!data.frames[CurrentIndex].instantiateMaterial)
								{
									frameAnimators[CurrentIndex].renderer.sharedMaterial.color = fadeColor;
								}
								else
								{
									frameAnimators[CurrentIndex].renderer.material.color = fadeColor;
								}
								
								// pull a condensed labels (they're transparent by default) - do not override colors or destination transparency (speech bubbles are semi-trasparent black)
								baloonLabelsPool_bold.GetComponent<CanvasGroup>().alpha = transitionAlpha_A.Evaluate(1-transitionProgress);
								// Plain balloons vanish at once; the bold balloons and the
								// captions fade with the alpha curve.
								baloonLabelsPool.GetComponent<CanvasGroup>().alpha = 0;
								captionLabelsPool.GetComponent<CanvasGroup>().alpha = transitionAlpha_A.Evaluate(1-transitionProgress);
	
								// shrink overlay color
								if(lastFrame == true && mode == MotionComicOnScreenMode.InGameOverlay)	// execute only after the last frame is played - and only in-game, in stand-alone mode the camera clearFlags don't count
								{
									backgroundOverlay.color = new Color(backgroundOverlay.color.r, backgroundOverlay.color.g, backgroundOverlay.color.b, startingA * (1-transitionProgress));
								}

								// Stops at 0.75 progress, so the frame is left at the curve value
								// at 0.25, matching InstantFrame.
								if(data.frames[CurrentIndex].transitionOut == TransitionType.HalfFade && transitionProgress >= 0.75f)	// if the transition model is set to half fade and we've reached the needed half threshold
								{
									transitionProgress = 1;	// skip the remaining part of fading to have a simple half-fade
								}
						
							break;
						
						case TransitionType.Slide:	// transition animation to sideways and goodbye
								// sliding transition works like fade does, except for the positioning setup
								
								// clear labels before starting animation
								if(baloonLabelsPool.GetActiveInstances() > 0 || baloonLabelsPool_bold.GetActiveInstances() > 0)
								{
									ClearLabels();
								}
							
								// set animator position
								frameAnimators[CurrentIndex].transform.localPosition = Vector3.Lerp(data.frames[CurrentIndex].frameOffset,
								                                                               data.frames[CurrentIndex].frameOffset + (Vector3)data.frames[CurrentIndex].slideVector,
								                                                               transitionProgress);
							break;
						
						// feel free to add more cases here!		
						default:		// skip any additional operation since those parts are not implemented
							if(String.IsNullOrEmpty(data.frames[CurrentIndex].subFrame))	// if this frame doesn't have a sub-frame
							{
								// Frames with no outgoing effect and no sub-frame end the out
								// phase on the first tick.
								transitionProgress = 1;	// skip this part
							}
							break;
					}
					#endregion

					#region Sub-Frame Transition
					if(!String.IsNullOrEmpty(data.frames[CurrentIndex].subFrame))	// if a pop-in sub-frame is expected
					{
						switch(data.frames[CurrentIndex].subFrameTransition)
						{
						case TransitionType.CrossFade:	// crossfade between them, then wrap up the removal of the old (don't confuse this one with the default Fade mode!)						
							// find passive frame
							if(currentSubframe == null)	// in case we still owe a reference to the current subframe
							{
								foreach(Transform child in frameAnimators[CurrentIndex].transform)	// cycle current frame children
								{
									currentSubframe = child.GetComponent<MotionComicFrameAnimator>();	// look up through MotionComicFrameAnimators
									if(currentSubframe != null)	// if it's the right type
									{
										break;
									}
								}
								if (nextIndex < data.frames.Length) {
									foreach(Transform child in frameAnimators[nextIndex].transform)	// cycle next frame children
									{
										nextSubframe = child.GetComponent<MotionComicFrameAnimator>();	// fetch it
										if(nextSubframe != null)	// if it's the right type
										{
											break;
										}
									}
								}
								// set up depth settings so alpha fusion is well-formed
								if(currentSubframe != null)	// detach current frame child
								{
									currentSubframe.transform.SetParent(frameAnimators[CurrentIndex].transform.parent);	// set siblings
								}
								if(nextSubframe != null)	// detach next frame's subframe
								{
									nextSubframe.transform.SetParent(frameAnimators[CurrentIndex].transform.parent);	// set siblings_
									originalSubframePos = nextSubframe.transform.position;
									// The incoming sub-frame is parked off screen while it is
									// fully transparent; it returns after its alpha has lagged the
									// target for 3 consecutive ticks.
									nextSubframe.transform.position =
										new Vector3(1000, 0, 0);	// move far away
									nextSubframe.renderer.material.color = Color.clear; // enter transition with transparent canvas								
								}
							}
							else	// just perform the fade loop
							{
								// set up canvas background, best start from gray so it never jumps around forth and back
								currentSubframe.renderer.material.color = new Color(1 - transitionProgress * 0.5f, 1 - transitionProgress * 0.5f, 1 - transitionProgress * 0.5f, 1-transitionProgress * 0.5f);
								if(nextSubframe != null)	// only edit if we've got a specified frame
								{
									// set base, actual animation
									Color color2 = new Color(1-currentSubframe.renderer.material.color.r, 1-currentSubframe.renderer.material.color.g, 1-currentSubframe.renderer.material.color.b, 1-currentSubframe.renderer.material.color.a);
									if(nextSubframe.renderer.material.color.a <= color2.a)	// if it's lagging behind
									{
										spineSyncCounter++;
									}
									else
									{
										spineSyncCounter = 0;
									}
									if(spineSyncCounter >= 3)
									{
										nextSubframe.transform.position = new Vector3(originalSubframePos.x, originalSubframePos.y, currentSubframe.transform.position.z + 0.05f);
									}
									nextSubframe.renderer.material.color = color2;
								}
							}
							break;
						
						default:		// skip any additional operation since those parts are not implemented
							break;
						}
					}
					#endregion
				}
				else
				{				
					transitionProgress = 1;	// immediately exit
				}
							
				yield return null;
			}
			#endregion
			
			if(nextIndex < data.frames.Length)		// if we're not at the end of the frame array
			{
				// determine next frame and change
				NextFrame(nextIndex, false);	// prepare next cycle to set the next frame active
				// The renderer is off for one tick, so the rebuilt skeleton is not drawn in its
				// first pose.
				frameAnimators[nextIndex].renderer.enabled = false;	// let the GameObject focus on its work
				yield return null;	// pass for a frame
				frameAnimators[nextIndex].renderer.enabled = true;	// show it up

				if(nextIndex >= 0)	// if nextIndex is at least 0
				{	
					// assure the new object is instantiated as a clone right after its spawn, not lazy-time later (prevent oversimplified skipping)
					if(data.frames[nextIndex].instantiateMaterial)	// if the material should be explicitly instanced to prevent sharing issues
					{
						frameAnimators[nextIndex].gameObject.layer = LayerMask.NameToLayer("TransparentFX");   // close it in a layer that is excluded from the targeted camera rendering to hide the object
						yield return null;	// wait two frames - Unity retains the coloured frame for an added frame
						yield return null;
						frameAnimators[nextIndex].gameObject.layer = LayerMask.NameToLayer("MotionComic");   // expose the object for the next frame
					}
						
					// paint fade in transition
					if(data.frames[nextIndex].transitionIn == TransitionType.Fade)
					{
						if(!data.frames[nextIndex].instantiateMaterial)
						{
							frameAnimators[nextIndex].renderer.sharedMaterial.color = Color.black;
						}
						else
						{
							frameAnimators[nextIndex].renderer.material.color = Color.black;
						}
					}
                    // add fuse call for non-instanced materials
                    else
                    {
                        if (!data.frames[nextIndex].instantiateMaterial && frameAnimators[nextIndex].renderer.sharedMaterial != null)
                        {
                            frameAnimators[nextIndex].renderer.sharedMaterial.color = Color.white;
                        }
                        else
                        {
                            frameAnimators[nextIndex].renderer.material.color = Color.white;
                        }
                    }
				}
				
				#region Transition In
				transitionProgress = 0;	// clear value from the previous transition

				// A speed set on the target frame overrides the one passed in for the in phase
				// only.
				speedMultiplier = (data.frames[nextIndex].transitionSpeedMultiplier > 0) ? data.frames[nextIndex].transitionSpeedMultiplier : speedMultiplier;	// if the target frame overrides speed, adapt to using that instead
				while(transitionProgress < 1)
				{
					transitionProgress += Time.deltaTime * 2 * speedMultiplier ;	// update transition completion progress
					if(transitionProgress > 1)
					{
						transitionProgress = 1;
					}
					
					if(CurrentIndex >= 0 && CurrentIndex < data.frames.Length)	// process the main frame
					{
						#region Main Frame Transition
						switch(data.frames[CurrentIndex].transitionIn)	// switch and determine the transition to use for this panel
						{
							case TransitionType.Fade:	// simple fade effect
								
								// fade animator in along the old visible one, for now enable them all
								Color fadeInColor = new Color(transitionAlpha_R.Evaluate(transitionProgress), transitionAlpha_G.Evaluate(transitionProgress), transitionAlpha_B.Evaluate(transitionProgress), mode == MotionComicOnScreenMode.InGameOverlay ? transitionAlpha_A.Evaluate(transitionProgress) : 1f);
								if(!data.frames[CurrentIndex].instantiateMaterial)
								{
									frameAnimators[CurrentIndex].renderer.sharedMaterial.color = fadeInColor;
								}
								else
								{
									frameAnimators[CurrentIndex].renderer.material.color = fadeInColor;
								}

								// pull a condensed label dismiss (they're transparent by default)
								baloonLabelsPool_bold.GetComponent<CanvasGroup>().alpha = transitionAlpha_A.Evaluate(transitionProgress);
								baloonLabelsPool.GetComponent<CanvasGroup>().alpha = 1f;
								captionLabelsPool.GetComponent<CanvasGroup>().alpha = transitionAlpha_A.Evaluate(transitionProgress);
							break;
							
							case TransitionType.HalfFade:
								// HalfFade is out-only; a frame that uses it as transitionIn stops
								// this coroutine with an exception.
								throw new System.Exception("Transition not supported");
							
							case TransitionType.Slide:	// slide-in effect (remember frame activation is not up - activate the GameObject as well)								
								// slide in along the old visible one, for now enable them all
								frameAnimators[CurrentIndex].transform.localPosition = Vector3.Lerp(data.frames[CurrentIndex].frameOffset + (Vector3)data.frames[CurrentIndex].slideVector,
								                                                               data.frames[CurrentIndex].frameOffset,
								                                                               Mathf.Min (transitionProgress, 1.0f));
								break;

							case TransitionType.ZoomIn:	// zoom-in effect
								// scale down from a larger size to the expected one
								Vector2 newScale = new Vector2(data.frames[CurrentIndex].frameScale.x > 0 ? data.frames[CurrentIndex].frameScale.x : 1,
								                               data.frames[CurrentIndex].frameScale.y > 0 ? data.frames[CurrentIndex].frameScale.y : 1);	// keep in mind the whole bundle may be involded in the zoom-in/zoom-out, always keep it in perspective for a total image coherence
								// Starts at 4x the frame scale and shrinks to 1x over the
								// transition.
								frameAnimators[CurrentIndex].transform.localScale = Vector3.Lerp(new Vector3(newScale.x*4, newScale.y*4, 1),
								                                                              new Vector3(newScale.x, newScale.y, 1),
								                                                               Mathf.Min (transitionProgress, 1.0f));
								break;
							
							// feel free to add more cases here!		
							default:		// skip any additional operation since those parts are not implemented
								if(currentSubframe == null || nextSubframe == null)	// if one of these is null
								{
									if(data.frames[CurrentIndex].subFrameTransition != TransitionType.Fade)	// skip exiting forever if parts the couple are not defined and the subframeTransition isn't set correctly to fade
									{
										transitionProgress = 1;
									}
								}
								break;
						}
						#endregion
					}
					else
					{
						transitionProgress = 1;	// immediately exit
					}

					#region Sub Frame Transition
					if(currentSubframe != null)	// switch transitioning effect
					{
						currentSubframe.renderer.material.color = new Color(0.5f - transitionProgress * 0.5f, 0.5f - transitionProgress * 0.5f, 0.5f - transitionProgress * 0.5f, 0.5f - transitionProgress * 0.5f);
						if(nextSubframe != null)	// only edit if we've got a specified frame
						{
							// set base, actual animation
							Color color2 = new Color(1-currentSubframe.renderer.material.color.r, 1-currentSubframe.renderer.material.color.g, 1-currentSubframe.renderer.material.color.b, 1-currentSubframe.renderer.material.color.a);
							if(nextSubframe.renderer.material.color.a <= color2.a)	// if it's lagging behind
							{
								spineSyncCounter++;
							}
							else
							{
								spineSyncCounter = 0;
							}
							if(spineSyncCounter >= 3)
							{
								nextSubframe.transform.position = new Vector3(originalSubframePos.x, originalSubframePos.y, currentSubframe.transform.position.z + 0.05f);
							}
							nextSubframe.renderer.material.color = color2;
						}
					}
					else	// if the initial fade has already been made
					{
						switch(data.frames[CurrentIndex].subFrameTransition)
						{
						case TransitionType.Fade:	// crossfade between them, then wrap up the removal of the old (don't confuse this one with the default Fade mode!)
							if(nextSubframe == null)	// find reference from base frame on subsequent cycles if one hasn't been set up already
							{
								foreach(Transform child in frameAnimators[nextIndex].transform)	// cycle next frame children
								{
									nextSubframe = child.GetComponent<MotionComicFrameAnimator>();	// fetch it
									if(nextSubframe != null)	// if it's the right type
									{
										originalSubframePos = nextSubframe.transform.position;
										nextSubframe.transform.position = new Vector3(1000, 0, 0);	// move far away
										break;
									}
								}
							}
							else	// just perform the fade loop
							{
								// set up background
								Color color2 = new Color(transitionProgress * 0.5f, transitionProgress * 0.5f, transitionProgress * 0.5f, transitionProgress * 0.5f);
								if(nextSubframe.renderer.material.color.a <= color2.a)	// if it's lagging behind
								{
									spineSyncCounter++;
								}
								else
								{
									spineSyncCounter = 0;
								}
								if(spineSyncCounter >= 3)
								{
									nextSubframe.transform.position = originalSubframePos;
								}
								nextSubframe.renderer.material.color = color2;
							}
							break;
							

						default:		// skip any additional operation since those parts are not implemented
							break;
						}
					}
					#endregion
					yield return null;
				}
                
                #region Transition In Wrap Up
				if(CurrentIndex < data.frames.Length)	// process the main frame
				{
					if(!data.frames[CurrentIndex].instantiateMaterial)
					{
						// The alpha is forced to 1 whatever the alpha curve ends at, so frames end
						// fully opaque in every mode.
						frameAnimators[CurrentIndex].renderer.sharedMaterial.color = new Color(transitionAlpha_R.Evaluate(1), transitionAlpha_G.Evaluate (1), transitionAlpha_B.Evaluate (1), 1);
					}
					else
					{
						frameAnimators[CurrentIndex].renderer.material.color = new Color(transitionAlpha_R.Evaluate(1), transitionAlpha_G.Evaluate (1), transitionAlpha_B.Evaluate (1), 1);
					}
				}
				baloonLabelsPool.GetComponent<CanvasGroup>().alpha = 1;	// make these visible again
				baloonLabelsPool_bold.GetComponent<CanvasGroup>().alpha = 1;
				captionLabelsPool.GetComponent<CanvasGroup>().alpha = 1;

				if(currentSubframe != null)	// destroy old sub-frame
				{
                    Destroy(currentSubframe.gameObject);
                }
                if (nextSubframe != null)	// normalize the material and reactivate next subframe
                {
					nextSubframe.transform.SetParent(frameAnimators[CurrentIndex].transform);	// attach to new parent
                    // The kept sub-frame takes the parent's shared material, dropping the
                    // instanced one used during the crossfade.
                    nextSubframe.renderer.material = frameAnimators[CurrentIndex].renderer.sharedMaterial;    // apply base frame material
                    nextSubframe.transform.position = originalSubframePos;  // bring back to its original place to make sure the skeleton is somehow aligned with its bones (position values may be altered while playing it later on)
				}
                #endregion
                #endregion
            }
			else	// else, since there's no more comic panel switch, and just make sure the old one gets out
			{
				transitionProgress = 1;	// skip and go to the last frame
				// With an index past the end, NextFrame cleans up and notifies listeners.
				NextFrame(nextIndex, false);	// prepare next cycle to set the next frame active
				ClearLabels();
			}

			// Not reached if the coroutine is stopped partway, for example by StopAllCoroutines;
			// the flag then stays true until NextFrame or CleanUp resets it.
			transitioning = false;			// unlock flag
		}
		
		/// <summary>
		///  Routine used to handle flashes
		/// </summary>
		/// <returns>The effect_.</returns>
		/// <param name="duration">Duration of the flash</param>
		/// <param name="overlay">If set to <c>false</c> use the main camera clear color</param>
		/// <param name="color">Flash color</param>
		IEnumerator FlashEffect_(float duration, bool overlay, Color color)
		{
			// basic flashing mechanism
			float elapsedTime = 0;
			float progressIN = 0;
			float progressOut = 0;

			Color originalColor = Color.black;
			if(overlay == false)
			{
				if(mode == MotionComicOnScreenMode.InGameOverlay)
				{
					originalColor = rootObject.transform.Find("Background/Sprite").GetComponent<Image>().color;
				}
				else
				{
					originalColor = comicCamera.backgroundColor;
				}
			}
			else
			{
				originalColor = foregroundOverlay.GetComponent<Image>().color;
			}
			
			// fade in up
			while(progressIN < 1)
			{
				if(overlay == false)
				{
					if(mode == MotionComicOnScreenMode.InGameOverlay)
					{
						rootObject.transform.Find("Background/Sprite").GetComponent<Image>().color = Color.Lerp(originalColor, color, progressIN);
					}
					else
					{
						comicCamera.backgroundColor = Color.Lerp(originalColor, color, progressIN);
					}
				}
				else
				{
					foregroundOverlay.color = Color.Lerp(Color.clear, color, progressIN);
					if(!foregroundOverlay.gameObject.activeSelf)	// activate the overlay only if it will cover a color other than transparent
					{
						foregroundOverlay.gameObject.SetActive(true);
					}
				}
				elapsedTime += Time.deltaTime;
				// The flash rises over 75% of duration and falls over the full duration. Example:
				// 1 s gives a 0.75 s rise and a 1 s fall. A duration of 0 makes progress infinite,
				// so each phase ends after one tick.
				progressIN = elapsedTime/(duration * 0.75f);
				yield return null;
			}
			
			// fade out down
			elapsedTime = 0;
			while(progressOut < 1)
			{
				if(overlay == false)
				{
					if(mode == MotionComicOnScreenMode.InGameOverlay)
					{
						rootObject.transform.Find("Background/Sprite").GetComponent<Image>().color = Color.Lerp(color, originalColor, progressOut);
					}
					else
					{
						comicCamera.backgroundColor = Color.Lerp(color, originalColor, progressOut);
					}
				}
				else
				{
					foregroundOverlay.color = Color.Lerp(color, Color.clear, progressOut);
				}
				elapsedTime += Time.deltaTime;
				progressOut = elapsedTime/duration;
				yield return null;
			}
			
			if(overlay == true)	// unless we switch objects around the foreground overlay, we need to make sure we clear it at the end of the animation
			{
				foregroundOverlay.gameObject.SetActive(false);
			}
		}
		
		
		IEnumerator DelayedCleanup(float delay)
		{
			// Cleans up first, so listeners see the comic already hidden.
			yield return new WaitForSeconds(delay);
			
			CleanUp();
			if(OnCompletion != null)
			{
				OnCompletion();
			}
		}

        IEnumerator PlaySound(SoundInfo soundInfo)
        {
            yield return new WaitForSeconds(soundInfo.delay);     // wait delay time

            AudioHelper.PlaySound(soundInfo.soundName); // spawn sound
        }
        #endregion // Coroutines and Event Handlers
    }
}
