using UnityEngine;
using System.Collections;
using MapEngine.Serialization;

/// <summary>
/// Class for managing main music.
/// </summary>
public class MusicPlayer : SingletonMonoBehaviour<MusicPlayer> {

	/// <summary>
	/// The name of the currently playing music.
	/// FMOD event path doesn't contain root nor wildcard.
	/// It's the name specified in "forceMusic" in map's level data.
	/// Update this while using FMODUnity.RuntimeManager.CreateInstance.
	/// </summary>
	public static string CurrentMusicName { get; private set; }

	/// <summary>
	/// Gets the current music instance.
	/// </summary>
	/// <value>FMOD event instance that MusicPlayer created.</value>
	public static FMOD.Studio.EventInstance CurrentMusicInstance {
		get {
			return currentMusicInstance;
		}
	} private static	FMOD.Studio.EventInstance currentMusicInstance = null;

	public MapRenderer mapEngine;

	public const string MUSIC_EVENT_ROOT = "event:/Music/";

	/// <summary>
	/// Named values of the music's "Part" parameter. Intro is the part the menu music moves on to
	/// once the splash logos are over.
	/// </summary>
	public enum MusicPart {
		Intro = 1,
	}
	private static int defaultMusicPart = 0;
	public bool stopMusicOnDestroy = true;

	//! When OnEnable, subscribe to mapEngine's OnMapLoadFinish so that MusicPlayer starts playing new music on map.
	void OnEnable(){
		if (mapEngine != null){
			mapEngine.OnMapLoadFinish += this.PlayMapMusic;
		}
	}

	//! Unsubscribe from mapEngine.
	void OnDisable(){
		if (mapEngine != null){
			mapEngine.OnMapLoadFinish -= this.PlayMapMusic;
		}
	}

	/// <summary>
	/// Stops the music if stopMusicOnDestroy is set.
	/// </summary>
	void OnDestroy(){
		// The instance is stopped only when it is audible; the saved part is reset whenever
		// stopMusicOnDestroy is set.
		FMOD.Studio.PLAYBACK_STATE playbackState = new FMOD.Studio.PLAYBACK_STATE();

		if (stopMusicOnDestroy && currentMusicInstance != null){
			
			currentMusicInstance.getPlaybackState(out playbackState);
			if (playbackState == FMOD.Studio.PLAYBACK_STATE.PLAYING || 
				playbackState == FMOD.Studio.PLAYBACK_STATE.SUSTAINING ||
				playbackState == FMOD.Studio.PLAYBACK_STATE.STARTING){
				
				currentMusicInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			}

			// Resetting the saved part keeps a new MusicPlayer from resuming at the part the old
			// one had reached.
			this.SaveDefaultMusicPart(0);
		}
	}

	/// <summary>
	/// Plays a music specified by musicName.
	/// </summary>
	/// <remarks>
	/// If the music is not found, it will post warning to Debug console.
	/// </remarks>
	/// <param name="musicName">Music name.</param>
	/// <param name="part">Part of the music to be played. -1 = Ignore.</param>
	public void PlayMusic(string musicName, int part = 0) {
		string strParsed = musicName;
		if (!strParsed.StartsWith(MUSIC_EVENT_ROOT)){
			// Only names that lack the root get it prepended, so both "Foo" and "event:/Music/Foo"
			// resolve to the same event path.
			strParsed = MUSIC_EVENT_ROOT + musicName;
		}

		FMOD.Studio.PLAYBACK_STATE playbackState = new FMOD.Studio.PLAYBACK_STATE();
		if (currentMusicInstance != null){
			currentMusicInstance.getPlaybackState(out playbackState);
			if (playbackState == FMOD.Studio.PLAYBACK_STATE.PLAYING || playbackState == FMOD.Studio.PLAYBACK_STATE.SUSTAINING || playbackState == FMOD.Studio.PLAYBACK_STATE.STARTING){
				// The old instance fades out rather than cutting, so for a moment the old and new
				// music can overlap.
				currentMusicInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				CurrentMusicName = string.Empty;
			}
		}

		try {
			// If the event is missing the exception is caught, and currentMusicInstance keeps
			// whatever handle it held before this call.
			currentMusicInstance = FMODUnity.RuntimeManager.CreateInstance(strParsed);
		} catch (FMODUnity.EventNotFoundException e) {
			Debug.LogWarning("Music not found! " + e.Message);
		}

		if (currentMusicInstance != null){
			// Part 0 and -1 both leave the "Part" parameter at the event's own default value.
			if (part > 0) {
				currentMusicInstance.setParameterValue("Part", part);
			}
			currentMusicInstance.start();
			// The name is stored as passed in, without the root, to match CurrentMusicName's
			// contract.
			CurrentMusicName = musicName;
		}
	}

	/// <summary>
	/// Plays a music with fading effect.
	/// </summary>
	/// <param name="musicName">Music name.</param>
	/// <param name="part">Part of the music to be played. -1 = Ignore.</param>
	public void FadeInMusic(string musicName, int part, float fadeDuration = 3f){
		StartCoroutine(FadeInMusic_(musicName, part, fadeDuration));
	}

	/// Implements FadeInMusic()
	IEnumerator FadeInMusic_(string musicName, int part, float fadeDuration){
		PlayMusic(musicName, part);
		float volume = 0;
		while (volume < 1){
			// Volume goes from 0 up to 1 over fadeDuration seconds of scaled time. With timeScale
			// at 0 (paused), deltaTime is 0 and the fade holds still.
			currentMusicInstance.setVolume(volume);
			volume += Time.deltaTime / fadeDuration;
			yield return null;
		}
		currentMusicInstance.setVolume(1);
	}

	/// <summary>
	/// Fades out the music. Doesn't stop playback.
	/// </summary>
	/// <param name="fadeDuration">Fade duration.</param>
	public void FadeOutMusic(float fadeDuration){
		StartCoroutine(FadeOutMusic_(fadeDuration));
	}

	/// Implements FadeOutMusic()
	IEnumerator FadeOutMusic_(float fadeDuration){
		// The fade lowers volume only and leaves playback running, so a later setVolume(1) brings
		// the music straight back.
		float volume = 1;
		while (volume > 0){
			if (currentMusicInstance != null){
				currentMusicInstance.setVolume(Mathf.Max(0, volume));
			}
			volume -= Time.deltaTime / fadeDuration;
			yield return null;
		}
		if (currentMusicInstance != null){
			currentMusicInstance.setVolume(0);
		}
	}

	/// <summary>
	/// Saves the default music part.
	/// </summary>
	/// <remarks>
	/// This function saves an integer in a static field, so that MusicPlayer can remember the user's music part 
	/// when it switches music instance or music part.
	/// </remarks>
	/// <param name="part">Part.</param>
	public void SaveDefaultMusicPart(int part){
		if (part >= 0){
			// Negative parts (such as -1, "ignore") never overwrite the saved default.
			defaultMusicPart = part;
		}
	}

	/// <summary>
	/// Changes the music part while the music is playing.
	/// </summary>
	/// <remarks>
	/// FMOD supports changing music event's timeline parameter while the event is playing.
	/// </remarks>
	/// <param name="part">Part.</param>
	/// <param name="saveAsDefault">If set to <c>true</c>, the part setting specified here 
	/// will be auto-applied the next time it switch music instance or music part.</param>
	public void ChangeMusicPart(int part, bool saveAsDefault = false){
		if (currentMusicInstance != null){
			currentMusicInstance.setParameterValue("Part", part);
			if (saveAsDefault){
				defaultMusicPart = part;
			}
		}
	}

	/// <summary>
	/// Play the next music part while the music is playing.
	/// </summary>
	public void AdvanceMusicPart(){
		if (currentMusicInstance != null){
			// The next part is read back from the current parameter value, so calling this twice
			// in one frame still moves forward only one step.
			int part = GetCurrentMusicPart();
			currentMusicInstance.setParameterValue("Part", part + 1);
		}
	}

	/// <summary>
	/// Gets current music part.
	/// </summary>
	/// <returns>Current music part.</returns>
	public int GetCurrentMusicPart(){
		if (currentMusicInstance != null){
			FMOD.Studio.ParameterInstance parameter;
			currentMusicInstance.getParameter("Part", out parameter);
			if (parameter != null){
				float value;
				parameter.getValue(out value);
				// The parameter's float is truncated to an int, so 2.7 reads as part 2.
				return (int)value;
			}
		}
		return 0;
	}

	/// <summary>
	/// Plays the music that's specified in levelData.
	/// </summary>
	/// <remarks>
	/// This function is subscribed to mapEngine's OnMapLoadFinish.
	/// It will be called everytime the mapEngine finished loading a map, successfully or not.
	/// PlayMapMusic will check loadSuccess.
	/// It will also check LevelData's forceStart and forcePart settings to decide whether to force-play the music.
	/// </remarks>
	/// <param name="levelData">Level data.</param>
	/// <param name="loadSuccess">If set to <c>true</c> load success.</param>
	public void PlayMapMusic(LevelDataClass levelData, bool loadSuccess){
		bool playing = false;

		FMOD.Studio.PLAYBACK_STATE playbackState = new FMOD.Studio.PLAYBACK_STATE();
		if (currentMusicInstance != null){
			currentMusicInstance.getPlaybackState(out playbackState);
			// Only PLAYING counts as playing here, so STARTING or SUSTAINING music counts as
			// stopped and gets restarted.
			playing = (playbackState == FMOD.Studio.PLAYBACK_STATE.PLAYING);
		}
        
		if (loadSuccess && levelData != null && !string.IsNullOrEmpty(levelData.musicData.musicName)){
			if (levelData.musicData.forceStart || !playing || levelData.musicData.forcePart != null){
				// The music restarts when nothing is playing, or when forceStart is set and the
				// saved part is below forceStartIfPartIsLess (or no such limit is given). Example:
				// saved part 3 with a limit of 2 leaves the music playing.
				if (!playing || (levelData.musicData.forceStart && (levelData.musicData.forceStartIfPartIsLess == null || defaultMusicPart < levelData.musicData.forceStartIfPartIsLess))){
					if (levelData.musicData.forcePart == null){
						PlayMusic(levelData.musicData.musicName, defaultMusicPart);
					} else {
						PlayMusic(levelData.musicData.musicName, levelData.musicData.forcePart ?? 0);
					}
				} else if (levelData.musicData.forcePart != null && levelData.musicData.forcePart.Value != GetCurrentMusicPart()) {
					// The forced part becomes the new default only when the level did not load
					// from a checkpoint.
					ChangeMusicPart(levelData.musicData.forcePart.Value, !FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue);
				}
			}
		}
	}

	/// <summary>
	/// Stops music playback.
	/// </summary>
	public void StopMusic(){
		FMOD.Studio.PLAYBACK_STATE playbackState = new FMOD.Studio.PLAYBACK_STATE();
		if (currentMusicInstance != null){
			currentMusicInstance.getPlaybackState(out playbackState);
			if (playbackState == FMOD.Studio.PLAYBACK_STATE.PLAYING || 
				playbackState == FMOD.Studio.PLAYBACK_STATE.SUSTAINING ||
				playbackState == FMOD.Studio.PLAYBACK_STATE.STARTING){

				currentMusicInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			}
		}
	}
	/// <summary>
	/// This returns the timeline position in milliseconds, as FMOD reports it.
	/// </summary>
	public int GetCurrentMusicPosition() {
		int playbackPos = -1;
		currentMusicInstance.getTimelinePosition(out playbackPos);
		return playbackPos;
	}

	public void WaitPlaybackTime(int time, float timeout, System.Action<bool> OnHit) {
		StartCoroutine(WaitPlaybackTime_(time, timeout, OnHit));
	}

	/// <summary>
	/// Time is counted in scaled seconds; the position is read before the yield, so the check runs
	/// one frame behind.
	/// </summary>
	IEnumerator WaitPlaybackTime_(int time, float timeout, System.Action<bool> OnHit) {
		float t=0;
		int playbackPos=-1;

		do {
			t += Time.deltaTime;
			currentMusicInstance.getTimelinePosition(out playbackPos);
			yield return null;
		} while (playbackPos < time && t < timeout);

		// OnHit gets true when the timeout ran out before the position reached time, and false
		// when the position was reached.
		OnHit(playbackPos < time);
	}

}
