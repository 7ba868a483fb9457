/*
 * Runs start-up work and the splash sequence before showing the main menu. On first boot, Awake
 * reads a language argument, loads settings and applies resolution, language and volume, then
 * initializes input. Start then branches on AlreadyShown. On the first pass it loads the "default"
 * session, plays three logo animations in turn, each skippable by a key press, handles the
 * resolution and reset arguments, and sends a startup analytics event. Both paths end by enabling
 * the menu, fading in music, and waiting until FMOD reports playback before switching to the intro
 * part.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class UI_SplashSequence : MonoBehaviour
{
	public RectTransform IxtevexLogo;
	public RectTransform LorvoDorLogo;
	public RectTransform MilanoirLogo;
	
	public UI_MainMenu	MainMenu;
	
	public MusicData music;
	
	/// <summary>
	/// Static, so it survives scene reloads. It is cleared only in the first-pass branch of Start.
	/// </summary>
	static bool firstBoot = true;
	public static bool AlreadyShown {get; set;}
	
	void Awake()
	{
		if (firstBoot) // we only do it once
		{
			
			string[] args = System.Environment.GetCommandLineArgs();
			if (args != null)
			{
				for (int i = 0; i < args.Length; i++)
				{
					// "-defaultlang_en" splits into two parts and sets "en". An argument with a
					// second underscore gives three parts and is ignored.
					if (args[i].StartsWith("-defaultlang_"))
					{
						string[] s = args[i].Split(new char[]{'_'});
						if (s.Length == 2) // valid language
						{
							GameSettings.SetLanguageByCode(s[1]);
						}
					}
				}
			}
			
			// The Apply calls come after Load, so they use the loaded values.
			GameSettings.Load(loadGame:true); // if theere's no game settings file, it's automatically re-initialized
			GameSettings.ApplyScreenResolutionChange();
			GameSettings.ApplyLanguageChange();
			GameSettings.ApplyVolumeChange();
			
			// we need to initialize the device
			InputHelper.Initalize();
		}
	}
	
	IEnumerator Start()
	{
		Cursor.visible = false;
		// The version label shows only while the splash runs, not when returning to this scene
		// later.
		MainMenu.showVersionLabel = !AlreadyShown;
		if (!AlreadyShown)
		{
			string sessionID = "default";
			
			// we shall create the default session
			SessionManagement.GameFlow.LoadSavedGame(sessionID);
			
			// check for potentially corrupted profile-dependent configuration (no back door needed, as you just restart the game and it loads the defaults)
			GameSettings.ValidateProfileDependantOptions();
			
			firstBoot = false;
			
			MainMenu.gameObject.SetActive(false);
			Animator animator = IxtevexLogo.GetComponent<Animator>();
			IxtevexLogo.gameObject.SetActive(true);
			LorvoDorLogo.gameObject.SetActive(false);
			MilanoirLogo.gameObject.SetActive(false);
			
			// Each logo is activated alone and given its one-shot trigger. The loop then waits
			// until layer 0 reaches normalizedTime 1 or a key is pressed.
			animator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
			animator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
			
			while ( (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f) && (!Input.anyKeyDown))
			{
				yield return null;
			}
			
			animator = LorvoDorLogo.GetComponent<Animator>();
			IxtevexLogo.gameObject.SetActive(false);
			LorvoDorLogo.gameObject.SetActive(true);
			MilanoirLogo.gameObject.SetActive(false);
			
			animator.SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
			animator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
			
			while ( (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f) && (!Input.anyKeyDown))
			{
				yield return null;
			}
			
			// This extra frame lets the key press that ended the previous wait stop counting as
			// anyKeyDown before the next wait first checks it.
			yield return null;
			
			LorvoDorLogo.gameObject.SetActive(false);
			animator = MilanoirLogo.GetComponent<Animator>();
			MilanoirLogo.gameObject.SetActive(true);
			// The last logo uses the second one-shot trigger and does not set PermanentOneShot.
			animator.SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger2);
			
			while ( (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f) && (!Input.anyKeyDown))
			{
				yield return null;
			}
			
			AlreadyShown = true;
			
			// do some automated functions?
			string[] args = System.Environment.GetCommandLineArgs();
			if (args != null)
			{
				for (int i = 0; i < args.Length; i++)
				{
					if (args[i].StartsWith("-forceres_"))
					{
						string[] s = args[i].Split(new char[]{'_'});
						if (s.Length == 2) // valid resolution
						{
							// "-forceres_1920x1080" gives x=1920 and y=1080. Values must exceed
							// 640x360, and a failed parse leaves 0. Otherwise the stored
							// resolution is kept, though it is still reapplied.
							string[] res = s[1].Split(new char[]{'x'});
							int x = 0;
							int y = 0;
							if (res.Length == 2) // valid resolution
							{
								int.TryParse(res[0], out x);
								int.TryParse(res[1], out y);
								if ((x > 640) && (y>360))
								{
									GameSettings.SCREENRESOLUTION = string.Format("{0}x{1}", x, y);
								}
								
								GameSettings.ApplyScreenResolutionChange();
							}
						}
					}
					
					if (args[i] == "-reset")
					{
						// Wipes PlayerPrefs, reloads settings, then deletes the save of the
						// current user, or of "default" when there is no session or user ID.
						PlayerPrefs.DeleteAll();
						GameSettings.Load(loadGame:true); // reinitialize
						SessionManagement.GameSession.DeleteSaveGame( SessionManagement.GameFlow.CurrentSession != null && !string.IsNullOrEmpty(SessionManagement.GameFlow.CurrentSession.CurrentUserID)? SessionManagement.GameFlow.CurrentSession.CurrentUserID: "default");
					}
				}
			}
			
			AnalyticsManager.SendMilanoirEvent_GameStartup(GameSettings.SCREENRESOLUTION);
		}
		else
		{
			LorvoDorLogo.gameObject.SetActive(false);
			MilanoirLogo.gameObject.SetActive(false);
		}
		
		yield return null;
		
		// start music
		MilanoirLogo.gameObject.SetActive(false);
		MainMenu.gameObject.SetActive(true);
		
		if (!string.IsNullOrEmpty(music.name) && MusicPlayer.instance != null )
		{
			MusicPlayer.instance.FadeInMusic(music.name, music.part, 3f);
		}
		
		// Starts as STOPPED, so the loop waits at least one frame. While no MusicPlayer instance
		// exists, the state never changes and the loop keeps yielding.
		FMOD.Studio.PLAYBACK_STATE state = FMOD.Studio.PLAYBACK_STATE.STOPPED;
		
		// wait until the music is playing and then switch to intro
		do
		{
			if (MusicPlayer.instance != null)
			{
				MusicPlayer.CurrentMusicInstance.getPlaybackState(out state);
			}
			yield return null;
		}
		while (state != FMOD.Studio.PLAYBACK_STATE.PLAYING);
		
		MusicPlayer.instance.ChangeMusicPart( (int) MusicPlayer.MusicPart.Intro);
	}
}
