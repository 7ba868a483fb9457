/*
 * Loads the ammo counter sprite strip for the current weapon and steps through it to show the
 * remaining ammo. Each round spans three frames, and frame 0 stands for a full magazine.
 * UpdateWeaponChange must run before UpdateAmmoCounter, because it loads the sprites that
 * UpdateAmmoCounter indexes. Every ammo update starts a coroutine, and a newer request makes older
 * coroutines stop.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class UI_PlayerAimScopeRenderer : MonoBehaviour
{
    static string AMMOCOUNTER_PATH = "Graphics/UI/Scope/";
    static string AMMOCOUNTER_PREFIX = "ammoCounter_";
    private const int FRAMES_PER_AMMO = 3;
    public Animator animator;
    public Image mainSprite;
    public Image ammoCounter;
    public Image warnIcon;
    private Sprite[] ammoSprites;
    private Sprite[] ammoSprites_outline;
    private int frameCounter;
    private float lastUpdateRequest;
    /// <summary>
    /// A value of −1 means no frame has been shown, so the next animation starts from frame 0.
    /// </summary>
    private int currentAmmoCountSprite = -1;

    private float ammoFrameInterval = 0.05f;

    public RectTransform RT { get; private set; }
    private void Start()
    {
        RT = GetComponent<RectTransform>();
    }

    /// <summary>
    /// Looks for a sprite sheet named after the weapon's maximum ammo. If it is missing, it tries
    /// lower counts down to 0, then higher counts up to 99. Example: maxAmmo 12 with no sheet tries
    /// 11…0, then 12…99.
    /// </summary>
    public void UpdateWeaponChange(WeaponData weaponData, string suffix)
    {
        if (weaponData != null)
        {
            int ammo = weaponData.maxAmmo;
            ammoSprites = null;
            while ((ammoSprites == null || ammoSprites.Length == 0) && ammo >= 0)
            {
                string imgPath = string.Format(AMMOCOUNTER_PATH + "{0}{1}{2}", AMMOCOUNTER_PREFIX, ammo, suffix);
                ammoSprites = Resources.LoadAll<Sprite>(imgPath);
                ammoSprites_outline = Resources.LoadAll<Sprite>(imgPath + "_outline");
                ammo--;
            }
            ammo = weaponData.maxAmmo;
            while ((ammoSprites == null || ammoSprites.Length == 0) && ammo < 100)
            {
                string imgPath = string.Format(AMMOCOUNTER_PATH + "{0}{1}{2}", AMMOCOUNTER_PREFIX, ammo, suffix);
                ammoSprites = Resources.LoadAll<Sprite>(imgPath);
                ammoSprites_outline = Resources.LoadAll<Sprite>(imgPath + "_outline");
                ammo++;
            }

            animator.SetInteger("AmmoCount", weaponData.maxAmmo);
            animator.SetInteger("MaxAmmo", weaponData.maxAmmo);
            currentAmmoCountSprite = -1;
            UpdateAmmoCounter(weaponData.maxAmmo);


            // Example: fireRate 4 with burstCount 3 gives 1 / (12 × 3) ≈ 0.028 s per frame. The
            // interval never drops below 0.016 s.
            ammoFrameInterval = Mathf.Max(0.016f, 1f / ((weaponData.fireRate * Mathf.Max(weaponData.burstCount, 1)) * FRAMES_PER_AMMO));

            mainSprite.enabled = !weaponData.hideStandardCrosshair;
        }
    }

    public void UpdateAmmoCounter(int ammoCount)
    {
        if (ammoCount > 0)
        {
            ammoCounter.enabled = true;

            // Example: a 30-frame strip with 8 rounds gives 30 − 24 = 6; a full 10-round magazine
            // gives frame 0.
            int target = Mathf.Clamp(ammoSprites.Length - (ammoCount * FRAMES_PER_AMMO), 0, ammoSprites.Length - 1);

            animator.SetTrigger("Fire");

            StartCoroutine(UpdateAmmoCounter_(target, Time.timeSinceLevelLoad));
        }
        else
        {
            ammoCounter.enabled = false;
        }

        animator.SetInteger("AmmoCount", ammoCount);

    }

    /// <summary>
    /// Each call stamps lastUpdateRequest, and an older coroutine stops as soon as a later request
    /// exists. Forward steps move one frame per interval, while backward steps such as a reload
    /// jump to the previous group of three, for example 7 → 3 → 0.
    /// </summary>
    private IEnumerator UpdateAmmoCounter_(int target, float updateRequestTime)
    {
        lastUpdateRequest = updateRequestTime;
        while (currentAmmoCountSprite != target && updateRequestTime >= lastUpdateRequest)
        {
            if (currentAmmoCountSprite < target)
            {
                yield return new WaitForSeconds(ammoFrameInterval);
                currentAmmoCountSprite += 1;
            }
            else
            {
                yield return new WaitForSeconds(0.5f / animator.GetInteger("MaxAmmo"));
                currentAmmoCountSprite = (currentAmmoCountSprite / FRAMES_PER_AMMO) * FRAMES_PER_AMMO - FRAMES_PER_AMMO;
            }

            // The clamped index is written back so the loop cannot pass the ends of the strip.
            int spriteIndex = Mathf.Clamp(currentAmmoCountSprite, 0, ammoSprites.Length - 1);

            ammoCounter.sprite = ammoSprites[spriteIndex];
            currentAmmoCountSprite = spriteIndex;
        }
    }

    public void Hide(bool hide)
    {
        mainSprite.enabled = !hide;
        // The ammo counter is faded to transparent rather than disabled, so its enabled state from
        // UpdateAmmoCounter is kept.
        ammoCounter.color = new Color(1, 1, 1, hide ? 0 : 1);        
        this.warnIcon.enabled = !hide;

        this.enabled = !hide;
    }
}
