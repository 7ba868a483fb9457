using UnityEngine;

/// <summary>
/// Screen mask that darkens and tints the view as a player loses hit points. It links itself to the
/// health of the character tagged playerTag and steps its Animator to the damage level: the level
/// (hit points lost) goes to the "Index" parameter, the point where the animation stops to
/// "AnimationTarget", and the trigger "Hit" plays towards a higher level, "Restore" back towards a
/// lower one. HitMaskAnimatorBehaviour applies grayscaleValues and colorTint of the level to the
/// camera's post process.
/// </summary>
public class UI_HitMask : MonoBehaviour
{
    public string playerTag = Globals.TagDictionary.PLAYER;

    /// <summary>
    /// Grayscale factor and tint per damage level, from level 0 (full health).
    /// </summary>
    public float[] grayscaleValues;
    public Color[] colorTint;

    /// <summary>
    /// Null until the player exists; the mask links itself as soon as it does.
    /// </summary>
    public CharacterHealth linkedHealth { get; private set; }

    public Animator animator
    {
        get { return GetComponent<Animator>(); }
    }

    private int level = 0;

    void Update()
    {
        if (linkedHealth == null)
        {
            Link();
        }
    }

    /// <summary>
    /// Links to the player's current health, for when the player got a new one (LoadData).
    /// </summary>
    public void Relink()
    {
        if (linkedHealth != null)
        {
            linkedHealth.OnHit -= OnHit_Footscene;
            linkedHealth.OnRestore -= OnRestore;
            linkedHealth = null;
        }
        Link();
    }

    private void Link()
    {
        GameObject player = GameObject.FindGameObjectWithTag(playerTag);
        if (player != null && player.GetComponent<GameCharacter>() != null)
        {
            linkedHealth = player.GetComponent<GameCharacter>().Health;
            linkedHealth.OnHit += OnHit_Footscene;
            linkedHealth.OnRestore += OnRestore;
        }
    }

    /// <summary>
    /// Health hit handler; also called to show the level of a health value, e.g. (0, HitPoints)
    /// after switching the player count.
    /// </summary>
    public void OnHit_Footscene(float oldPercentage, float newValue)
    {
        SetLevel(Mathf.RoundToInt(linkedHealth.StartingValue - newValue));
    }

    private void OnRestore(float oldPercentage, int targetValue)
    {
        SetLevel(Mathf.RoundToInt(linkedHealth.StartingValue - targetValue));
    }

    private void SetLevel(int newLevel)
    {
        newLevel = Mathf.Clamp(newLevel, 0, colorTint.Length - 1);
        if (newLevel == level)
        {
            return;
        }

        animator.SetInteger("Index", newLevel);
        // The levels are spread evenly over the animation, e.g. with 4 tints level 2 stops at 2/3.
        animator.SetFloat("AnimationTarget", (colorTint.Length > 1) ? newLevel / (float)(colorTint.Length - 1) : 1f);
        animator.SetTrigger((newLevel > level) ? "Hit" : "Restore");
        level = newLevel;
    }
}
