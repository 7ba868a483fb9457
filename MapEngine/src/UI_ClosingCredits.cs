/*
 * Plays the closing credits: a black overlay fades out, a music watcher starts alongside, and the
 * credits then scroll upward. The scroll stops when the credits have passed the canvas height or
 * the player presses Back or Cancel, and then the game returns to the menu. The music watcher
 * changes tracks once the current one has looped.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using SessionManagement;

public class UI_ClosingCredits : MonoBehaviour {
	public float speed;
	public RectTransform scroll;
	public Canvas canvas;
	public Image overlay;

	private IEnumerator Start () {
		overlay.color = new Color(0, 0, 0, 1);
		// At 0.33 alpha per second, the fade from alpha 1 to 0 takes about three seconds.
		while (overlay.color.a > 0){
			overlay.color = new Color(0, 0, 0, overlay.color.a - Time.deltaTime*0.33f);
			yield return null;
		}

		StartCoroutine(MusicSync());

		yield return new WaitForSeconds(2f);
		bool skip = false;
		while ((scroll.anchoredPosition.y - scroll.sizeDelta.y) < canvas.GetComponent<RectTransform>().sizeDelta.y && !skip){
			scroll.Translate(Vector2.up * Time.deltaTime * speed);
			if (Input.GetButtonDown("Back") || Input.GetButtonDown("Cancel")){
				skip = true;
			}
			yield return null;
		}
		GameFlow.ReturnToMenu(null);
	}

	IEnumerator MusicSync(){
		float elapsed = 0;
		bool changeMusic = false;
		bool waitLoop = true;
		bool looped = false;
		// With no current music instance, the loop is skipped and the fade-out to the next track
		// starts at once.
		while (!changeMusic && MusicPlayer.CurrentMusicInstance != null){
			elapsed += Time.deltaTime;
			float currentPos = SingletonMonoBehaviour<MusicPlayer>.instance.GetCurrentMusicPosition();
			// Change happens in three stages: the position first passes 476000, then drops below
			// it as the track wraps, then rises past 410000 on the second play.
			if (waitLoop && currentPos > 476000){
				waitLoop = false;
			}
			if (!waitLoop && currentPos < 476000){
				looped = true;
			}
			if (looped && currentPos > 410000){
				changeMusic = true;
			}
			yield return null;
		}
		SingletonMonoBehaviour<MusicPlayer>.instance.FadeOutMusic(5);
		yield return new WaitForSeconds(6f);
		SingletonMonoBehaviour<MusicPlayer>.instance.FadeInMusic("mus_story", 3, 3f);
		yield return new WaitForSeconds(2f);
		SingletonMonoBehaviour<MusicPlayer>.instance.AdvanceMusicPart();
	}
}
