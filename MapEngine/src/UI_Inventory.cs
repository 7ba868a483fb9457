using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the throwable each player holds: the left image for the player, the right one for the
/// sidekick. The images to show are picked by throwable type and by the colour tag a two-player
/// game gives each player ("red", "blue"; empty with one player).
/// </summary>
public class UI_Inventory : MonoBehaviour
{
    [System.Serializable]
    public struct ThrowableImage
    {
        public BulletManager.ThrowableType throwable;
        public string colorTag;
        public Sprite image;
    }

    public Image leftImage;
    public Image rightImage;
    public ThrowableImage[] leftImages;
    public ThrowableImage[] rightImages;

    /// <summary>
    /// Shows the throwable on the player's side (isPlayer) or on the sidekick's.
    /// </summary>
    public void SetThrowable(bool isPlayer, BulletManager.ThrowableType throwable, string colorTag)
    {
        Image target = isPlayer ? leftImage : rightImage;
        ThrowableImage[] images = isPlayer ? leftImages : rightImages;
        for (int i = 0; i < images.Length; i++)
        {
            // A null tag counts as empty, the one-player tag.
            if (images[i].throwable == throwable && (images[i].colorTag ?? string.Empty) == (colorTag ?? string.Empty))
            {
                target.sprite = images[i].image;
            }
        }
        target.gameObject.SetActive(true);
    }

    /// <summary>
    /// Hides the side's throwable once it is used up.
    /// </summary>
    public void Consume(bool isPlayer)
    {
        (isPlayer ? leftImage : rightImage).gameObject.SetActive(false);
    }
}
