/*
 * Shows two kinds of dialogue over the map: a fullscreen text on a fading black overlay, and quote
 * balloons taken from a pool that follow a character or object. Each display runs as its own
 * coroutine. Each moves a balloon's anchors to a clamped viewport point every frame, then releases
 * the balloon and calls the optional callback. ChangeScale stores the canvas scale and map zoom
 * that later balloons use for padding and head offset. Fonts for the pooled balloons are chosen by
 * the current language once, at Start.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;

public class UI_Conversation : MonoBehaviour {
	public enum ConversationType{
		FullscreenCentered,
		CharacterQuote
	}
	public GameObject fullscreenConvo;
	public GameobjectPool charactersQuotesPool;
	public Camera UIcamera;
	public CanvasScaler canvasScaler;
	public AnimationCurve fullscreenConvoAlphaCurve;
	public LocalizedFont[] localizedFonts;
	/// <summary>
	/// Fade-in progress grows by deltaTime / 0.8 per frame, so the curve is sampled from 0 to 1
	/// over 0.8 seconds.
	/// </summary>
	private const float FULLSCREEN_ALPHA_FADEIN_TIME = 0.8f; //this value multiplies the animation curve width
	private const float FULLSCREEN_ALPHA_FADEOUT_TIME = 0.8f; //this value multiplies the animation curve width
	private const float FULLSCREEN_PERSISTENCE_TIME = 2f; //how long do the Fullscreen Convos stay up
	public const float QUOTE_PERSISTENCE_TIME = 2f; //how long do the Character Quotes stay up
	private readonly string CONTROLLERNAME_SKIP = "Duck";
	private const int MAX_CHARS_PER_LINE = 30; //After this number, we'll insert linebreaks
	[Serializable]
	public struct LocalizedFont {
		public string languageCode;
		public Font font;
		public int fontSize;
		public float lineSpacing;
	}
	/// <summary>
	/// Used in the head offset: zoom 1 gives a factor of 1.7, and zoom 2 gives 1.7 * 0.75 = 1.275.
	/// </summary>
	int mapZoom = 1;

	void Start(){
		LocalizeFont();
	}

	/// <summary>
	/// Runs once from Start, so it reaches only the children the pool holds at that moment. A
	/// missing font or a size of 0 keeps the current value, while a line spacing of 0 or less
	/// resets it to 1.
	/// </summary>
	void LocalizeFont (){
		string currentLanguage = (LocalizationManager.CurrentLanguageCode);

		foreach (LocalizedFont localizedFont in localizedFonts) {
			// The match ignores case, and if two entries share a language, both apply and the
			// later one wins.
			if (localizedFont.languageCode.ToLowerInvariant() == currentLanguage.ToLowerInvariant()){
				foreach (Transform child in charactersQuotesPool.transform){
					UI_QuoteBalloon quote = child.GetComponent<UI_QuoteBalloon>();
					if (quote != null){
						Text bodyText = quote.transform.Find("Body/Text").GetComponent<Text>();
						if (bodyText != null){
							bodyText.font = localizedFont.font != null ? localizedFont.font : bodyText.font;
							bodyText.lineSpacing = localizedFont.lineSpacing > 0 ? localizedFont.lineSpacing : 1;
							bodyText.fontSize = localizedFont.fontSize > 0 ? localizedFont.fontSize : bodyText.fontSize;
						}
					}
				}
			}
		}
	}

	public void ShowFullScreenConvo (string text, Action OnDispose){
		StartCoroutine(ShowFullScreenConvo_(text, OnDispose));
	}

	public void ShowCharacterQuote (GameCharacter character, string text, float duration = QUOTE_PERSISTENCE_TIME, Action OnDispose = null){
		StartCoroutine(ShowCharacterQuote_(character, text, duration, OnDispose));
	}

	public void ShowCharacterQuote(GameObject talkingObject, Vector2 balloonOffset, Vector2 sourceOffset, string text, float duration = QUOTE_PERSISTENCE_TIME, Action OnDispose = null){
		StartCoroutine(ShowCharacterQuote_(talkingObject, balloonOffset, sourceOffset, text, duration, OnDispose));
	}

	public void ClearAllBalloons(){
		charactersQuotesPool.ClearAll();
	}

	public void ChangeScale(float scaleValue, int mapZoom){
		// The value is truncated to an int and is at least 1, so 2.7 becomes 2 and 0.5 becomes 1.
		canvasScaler.scaleFactor = Mathf.Max(1, (int)scaleValue);
		this.mapZoom = mapZoom;
	}

	IEnumerator ShowFullScreenConvo_ (string text, Action OnDispose){
		float alphaProgress = 0f;
		float persistenceTime = 0f;
		bool skip = false;

		Image overlay = fullscreenConvo.transform.Find("Overlay").GetComponent<Image>();
		Text label = fullscreenConvo.transform.Find("Text").GetComponent<Text>();
		label.text = string.Empty; //to ensure we don't start showing the final text too early.

		fullscreenConvo.gameObject.SetActive (true);
		while (alphaProgress < 1f){
			overlay.color = new Color(0,0,0, fullscreenConvoAlphaCurve.Evaluate(alphaProgress));
			alphaProgress += Time.deltaTime / FULLSCREEN_ALPHA_FADEIN_TIME;
			yield return null;
		}

		label.text = text;

		while (persistenceTime < FULLSCREEN_PERSISTENCE_TIME && !skip){
			persistenceTime += Time.deltaTime;
			// This holds only the current frame's press, but any press ends the wait because the
			// loop exits on it.
			skip = Input.GetButtonDown(CONTROLLERNAME_SKIP);
			yield return null;
		}

		alphaProgress = 0f;
		while (alphaProgress < 1f){
			overlay.color = new Color(0,0,0, fullscreenConvoAlphaCurve.Evaluate(1 - alphaProgress));
			// A skip makes the fade-out four times faster, taking 0.2 seconds instead of 0.8.
			alphaProgress += Time.deltaTime / FULLSCREEN_ALPHA_FADEOUT_TIME * (skip ? 4f : 1f);
			yield return null;
		}

		fullscreenConvo.gameObject.SetActive (false);
		if (OnDispose != null){
			OnDispose();
		}
	}

	IEnumerator ShowCharacterQuote_ (GameCharacter character, string text, float duration = QUOTE_PERSISTENCE_TIME, Action OnDispose = null){
		// The canvas scale is halved, so a scale of 2 gives a factor of 1 for the padding and
		// pointer math.
		float scaleFactor = (float)canvasScaler.scaleFactor / 2f;
		// The balloon is requested one camera height above the top of the UI camera's bounds, away
		// from view until it is positioned.
		PooledObject baloonObject = charactersQuotesPool.GetItem(character.gameObject, Vector3.up * (GraphicsHelper.OrthographicBounds(UIcamera).max.y + GraphicsHelper.OrthographicBounds(UIcamera).size.y));
		UI_QuoteBalloon balloon = baloonObject.GetComponent<UI_QuoteBalloon>(); 
		// Example: with a top extent of 1 at zoom 1, the balloon sits 1.7 units above the
		// collider.
		float headOffset = character.renderer_top.bounds.extents.y * (1.7f * (1 + (1 - mapZoom)* 0.25f));

		float elapsedTime = 0f;

		Text textLabel = baloonObject.transform.Find("Body/Text").GetComponent<Text>();
		RectTransform bodyRT = baloonObject.transform.Find("Body").GetComponent<RectTransform>();
		if (text.Length > MAX_CHARS_PER_LINE){
			text = balloon.InsertLineBreak(text, MAX_CHARS_PER_LINE);
		}
		textLabel.text = text;

		RectTransform rt = baloonObject.GetComponent<RectTransform>();

		// Body's size is read for the padding only after this one-frame wait.
		yield return null;

		// This is half the area outside the camera rect plus Body's height as a fraction of the
		// screen. For example, a rect height of 0.8 gives 0.1 plus the body share.
		float verticalPadding = (1 - Camera.main.rect.size.y) * 0.5f + bodyRT.sizeDelta.y * scaleFactor / Screen.height;
		float horizontalPadding = bodyRT.sizeDelta.x * 1.2f * scaleFactor / Screen.width;

		bool firstUpdate = true;

		// firstUpdate lets the first pass run while the balloon is still inactive, since it is
		// only activated inside that pass.
		while (elapsedTime < duration && character != null && (baloonObject != null && baloonObject.gameObject.activeSelf || firstUpdate)){
			Vector2 screenPos = Camera.main.WorldToViewportPoint((Vector2)character.CharacterInput.coarseCollider.transform.position + Vector2.up * headOffset);
			// This maps viewport y into the camera rect. With rect.y = 0.1, 0 becomes 0.1 and 0.5
			// stays 0.5.
			screenPos.y = Mathf.Lerp(Camera.main.rect.y, 1f - Camera.main.rect.y, screenPos.y);
			if (Camera.main.rect.width < 1f){
				screenPos.x = Mathf.Lerp(Camera.main.rect.x, 1f - Camera.main.rect.x, screenPos.x);
			}

			// The pointer's source sits at 60% of the head offset, below the balloon's anchor
			// point.
			Vector2 sourcePos = Camera.main.WorldToViewportPoint((Vector2)character.CharacterInput.coarseCollider.transform.position + Vector2.up * headOffset * 0.6f);
			sourcePos.y = Mathf.Lerp(Camera.main.rect.y, 1f - Camera.main.rect.y, sourcePos.y);
			if (Camera.main.rect.width < 1f){
				sourcePos.x = Mathf.Lerp(Camera.main.rect.x, 1f - Camera.main.rect.x, sourcePos.x);
			}

			// The clamp keeps the balloon inside the padding, so it stays fully on screen even
			// when the character is near an edge.
			screenPos = new Vector3(Mathf.Clamp(screenPos.x, horizontalPadding, 1f - horizontalPadding), Mathf.Clamp(screenPos.y, verticalPadding, 1f - verticalPadding));

			var OFFSET = balloon.SetPointer(screenPos, sourcePos, scaleFactor);
			// SetPointer returns a pixel offset, which is turned into a viewport fraction by
			// dividing by the screen size.
			screenPos.x += OFFSET.x / Screen.width;
			screenPos.y += OFFSET.y / Screen.height;

			elapsedTime += Time.deltaTime;
			// Equal min and max anchors pin the balloon to one point, and the zero anchored
			// position puts it exactly there.
			rt.anchorMin = screenPos;
			rt.anchorMax = screenPos;
			rt.anchoredPosition = Vector3.zero;

			if (firstUpdate){
				baloonObject.gameObject.SetActive(true);
			}
			firstUpdate = false;

			yield return null;
		}

		// If the balloon was deactivated elsewhere, it is neither released nor reported through
		// OnDispose.
		if (baloonObject != null && baloonObject.gameObject.activeSelf){
			baloonObject.DestroyPooled();

			if (OnDispose != null){
				OnDispose();
			}
		}
	}

	IEnumerator ShowCharacterQuote_(GameObject talkingObject, Vector2 balloonOffset, Vector2 sourceOffset, string text, float duration = QUOTE_PERSISTENCE_TIME, Action OnDispose = null){
		// Empty text shows no balloon, but the callback still runs so callers waiting on it
		// continue.
		if (string.IsNullOrEmpty(text)){
			if (OnDispose != null){
				OnDispose();
			}
			yield break;
		}
			
		float scaleFactor = (float)canvasScaler.scaleFactor / 2f;

		PooledObject baloonObject = charactersQuotesPool.GetItem(talkingObject, Vector3.zero);
		UI_QuoteBalloon balloon = baloonObject.GetComponent<UI_QuoteBalloon>(); 

		float elapsedTime = 0f;

		Text textLabel = baloonObject.transform.Find("Body/Text").GetComponent<Text>();
		RectTransform bodyRT = baloonObject.transform.Find("Body").GetComponent<RectTransform>();
		if (text.Length > MAX_CHARS_PER_LINE){
			text = balloon.InsertLineBreak(text, MAX_CHARS_PER_LINE);
		}
		textLabel.text = text;

		RectTransform rt = baloonObject.GetComponent<RectTransform>();
		// Anchors at (2,2) keep the balloon off-screen during the wait frame.
		rt.anchorMin = Vector2.one * 2f;
		rt.anchorMax = Vector2.one * 2f;
		rt.anchoredPosition = Vector3.zero;

		yield return null;

		float verticalPadding = (1 - Camera.main.rect.size.y) * 0.5f + (bodyRT.sizeDelta.y) * scaleFactor / Screen.height;
		float horizontalPadding = bodyRT.sizeDelta.x * 1.2f * scaleFactor / Screen.width;

		baloonObject.gameObject.SetActive(true);

		bool cut = false;

		while (elapsedTime < duration && talkingObject != null && baloonObject.gameObject.activeSelf && !cut){
			Vector2 screenPos = Camera.main.WorldToViewportPoint((Vector2)talkingObject.transform.position + balloonOffset * (1f - (1f - scaleFactor) * 0.125f)); //hardcoded shortcut. (1f - (1f - scaleFactor) * 0.125f) makes the balloon's distance to the source constant in the screen
			// The quote is cut once the point is more than 10% outside the viewport horizontally
			// or 20% vertically. The balloon is then released as on timeout.
			if (screenPos.x > 1.1f || screenPos.x < -0.1f || screenPos.y > 1.2f || screenPos.y < -0.2f){
				cut = true;
				break;
			}
			screenPos.y = Mathf.Lerp(Camera.main.rect.y, 1f - Camera.main.rect.y, screenPos.y);
			if (Camera.main.rect.width < 1f){
				screenPos.x = Mathf.Lerp(Camera.main.rect.x, 1f - Camera.main.rect.x, screenPos.x);
			}

			Vector2 sourcePos = Camera.main.WorldToViewportPoint((Vector2)talkingObject.transform.position + sourceOffset);
			sourcePos.y = Mathf.Lerp(Camera.main.rect.y, 1f - Camera.main.rect.y, sourcePos.y);
			if (Camera.main.rect.width < 1f){
				sourcePos.x = Mathf.Lerp(Camera.main.rect.x, 1f - Camera.main.rect.x, sourcePos.x);
			}

			screenPos = new Vector3(Mathf.Clamp(screenPos.x, horizontalPadding, 1f - horizontalPadding), Mathf.Clamp(screenPos.y, verticalPadding, 1f - verticalPadding));

			var OFFSET = balloon.SetPointer(screenPos, sourcePos, scaleFactor);
			screenPos.x += OFFSET.x / Screen.width;
			screenPos.y += OFFSET.y / Screen.height;

			elapsedTime += Time.deltaTime;
			rt.anchorMin = screenPos;
			rt.anchorMax = screenPos;
			rt.anchoredPosition = Vector3.zero;

			yield return null;
		}
		// The callback fires only when this coroutine releases a still-active balloon.
		if (baloonObject.gameObject.activeSelf){
			baloonObject.DestroyPooled();

			if (OnDispose != null){
				OnDispose();
			}
		}
	}
}
