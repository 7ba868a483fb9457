using UnityEngine;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// Opening credits written into the scene: three lines (top and bottom small, middle big) shown at
/// a world position. The object is active only while credits show.
/// </summary>
public class UI_IntroCredits : MonoBehaviour
{
    public Text label_top;
    public Text label_middle;
    public Text label_bottom;

    /// <summary>
    /// Shows the lines at position, which then moves along with target and drifts by drift world
    /// units per second. The credits fade in at fadeSpeed (alpha per second) while sliding in from
    /// slideOffset world units to the side (negative: from the left), stay for duration seconds and
    /// fade out the same way; then OnFinish is called. New credits replace those showing.
    /// </summary>
    public void ShowText(string textTop, string textMiddle, string textBottom, Vector2 position, Transform target, Vector2 drift, float fadeSpeed, float slideOffset, System.Action OnFinish, float duration, int fontSizeSmall, int fontSizeBig)
    {
        label_top.text = textTop;
        label_middle.text = textMiddle;
        label_bottom.text = textBottom;
        label_top.fontSize = fontSizeSmall;
        label_middle.fontSize = fontSizeBig;
        label_bottom.fontSize = fontSizeSmall;

        gameObject.SetActive(true);
        StopAllCoroutines();
        StartCoroutine(ShowText_(position, target, drift, fadeSpeed, slideOffset, OnFinish, duration));
    }

    IEnumerator ShowText_(Vector2 position, Transform target, Vector2 drift, float fadeSpeed, float slideOffset, System.Action OnFinish, float duration)
    {
        CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
        RectTransform rectTransform = GetComponent<RectTransform>();
        Vector2 targetStart = target.position;
        float total = 2f / fadeSpeed + duration;
        float elapsed = 0f;

        while (elapsed < total)
        {
            elapsed += Time.deltaTime;
            // Rises at fadeSpeed from the start, falls at fadeSpeed to the end.
            float alpha = Mathf.Clamp01(Mathf.Min(elapsed, total - elapsed) * fadeSpeed);
            canvasGroup.alpha = alpha;

            // The slide shrinks to nothing as the text becomes opaque.
            Vector2 worldPos = position + drift * elapsed + Vector2.right * slideOffset * (1f - alpha);
            // A destroyed target stops carrying the text.
            if (target != null)
            {
                worldPos += (Vector2)target.position - targetStart;
            }
            Vector3 viewportPos = Camera.main.WorldToViewportPoint(worldPos);
            rectTransform.anchorMin = viewportPos;
            rectTransform.anchorMax = viewportPos;
            rectTransform.anchoredPosition = Vector2.zero;

            yield return null;
        }

        gameObject.SetActive(false);
        if (OnFinish != null)
        {
            OnFinish();
        }
    }
}
