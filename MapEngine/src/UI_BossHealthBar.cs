/*
 * Activates this object, picks a health bar from the serialized list by case-insensitive id,
 * attaches it to a character and makes it fully opaque.
 */
using UnityEngine;
using UnityEngine.UI;
public class UI_BossHealthBar : MonoBehaviour
{
    [System.Serializable]
    public struct BossHealthBarInfo
    {
        public string id;
        public UI_HealthBar bar;
    }
    public BossHealthBarInfo[] bars;

    public UI_HealthBar ShowBar(string id, GameCharacter character)
    {
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        // The first entry is used when id is empty or matches nothing, so bars needs at least one
        // entry.
        var bar = bars[0].bar;
        if (!string.IsNullOrEmpty(id))
        {
            for (int i = 0; i < bars.Length; i++)
            {
                // The loop doesn't stop early, so with duplicate ids the last match wins.
                if (string.Compare(id, bars[i].id, true) == 0)
                {
                    bar = bars[i].bar;
                }
            }
        }
        if (bar != null)
        {
            bar.gameObject.SetActive(true);
            bar.AttachToCharacter(character, true, null);
            bar.GetComponent<CanvasGroup>().alpha = 1f;
        }
        return bar;
    }
}
