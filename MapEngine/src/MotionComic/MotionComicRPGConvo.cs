using System;
using System.Collections;
using I2.Loc;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The conversation box of comics and levels: one line at a time, with the speaker's portrait and
/// text on the left or right side. Each side root holds an Image "Portrait", a Text "Text" and an
/// Animator with the RPGConvo states; a side is active only while it shows a line.
/// </summary>
public class MotionComicRPGConvo : MonoBehaviour
{
	/// <summary>
	/// One line: the side, the portrait and the dialogue term of the text.
	/// </summary>
	[Serializable]
	public struct RPGCOnvoData
	{
		public bool left;
		public string portraitID;
		public string localizedTextID;
	}

	[Serializable]
	public struct PortraitInfo
	{
		public string id;
		public Sprite image;
	}

	private readonly string CONTROLLERNAME_CONTINUE = "Submit";

	public RectTransform leftRoot;
	public RectTransform rightRoot;
	public PortraitInfo[] portraits;

	private bool showing = false;

	/// <summary>
	/// A conversation cut off by disabling is dropped, so the next one does not wait for it.
	/// </summary>
	void OnDisable()
	{
		showing = false;
	}

	/// <summary>
	/// Shows the lines in order and calls OnComplete once the box is closed. Each line waits for
	/// the continue button or, when duration is above zero, for duration seconds of real time.
	/// A conversation asked for while another is showing waits for it to end.
	/// rewardFood and rewardBaguette are accepted for the callers that name them; nothing in the
	/// game gives them a meaning, so they change nothing.
	/// </summary>
	public void Show(RPGCOnvoData[] data, Action OnComplete, bool rewardFood = false, bool rewardBaguette = false, float duration = 0f)
	{
		StartCoroutine(Show_(data, OnComplete, duration));
	}

	IEnumerator Show_(RPGCOnvoData[] data, Action OnComplete, float duration)
	{
		while (showing)
		{
			yield return null;
		}
		showing = true;

		for (int i = 0; i < data.Length; ++i)
		{
			RectTransform side = data[i].left ? leftRoot : rightRoot;
			(data[i].left ? rightRoot : leftRoot).gameObject.SetActive(false);

			Image portrait = side.Find("Portrait").GetComponent<Image>();
			Sprite portraitImage = GetPortrait(data[i].portraitID);
			// A new speaker on the side enters with its portrait, the same one only with a new
			// balloon.
			bool newSpeaker = !side.gameObject.activeSelf || portrait.sprite != portraitImage;
			side.gameObject.SetActive(true);
			portrait.sprite = portraitImage;

			string text = ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + data[i].localizedTextID);
			side.Find("Text").GetComponent<Text>().text = (!string.IsNullOrEmpty(text)) ? text : "!" + data[i].localizedTextID + "!";

			side.GetComponent<Animator>().Play(newSpeaker ? Globals.AnimatorHashes.RPGConvo.States.PortraitEnter : Globals.AnimatorHashes.RPGConvo.States.BalloonEnter, 0, 0f);

			// The frame's wait keeps the press that closed the previous line from closing this one.
			yield return null;

			// Real time, so a line also ends while the game is slowed or frozen.
			float elapsed = 0f;
			while ((duration > 0f) ? elapsed < duration : !ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_CONTINUE))
			{
				elapsed += Time.unscaledDeltaTime;
				yield return null;
			}
		}

		leftRoot.gameObject.SetActive(false);
		rightRoot.gameObject.SetActive(false);
		showing = false;

		if (OnComplete != null)
		{
			OnComplete();
		}
	}

	/// <summary>
	/// Null when no portrait has the id.
	/// </summary>
	Sprite GetPortrait(string id)
	{
		for (int i = 0; i < portraits.Length; ++i)
		{
			if (portraits[i].id == id)
			{
				return portraits[i].image;
			}
		}
		return null;
	}
}
