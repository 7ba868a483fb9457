/*
 * Shows and hides full-screen overlays through one Animator. ShowOverlay sets the OverlayIndex and
 * OverlaySpeed parameters, plus a colour or a wipe trigger for some types, and HideOverlay sets
 * the index to -1 and fires Hide. The flash, corner-text and loading-screen helpers run coroutines
 * that show an overlay and wait on the animator's base-layer normalizedTime; the first two then
 * hide it.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using Rewired;
using System.Collections.Generic;

public class UI_Overlay : MonoBehaviour
{

    /// <summary>
    /// Each value's integer is sent as OverlayIndex, so reordering these changes which animator
    /// state is chosen.
    /// </summary>
    public enum OverlayType {
        SolidColor,
        Logo,
        CornerText,
        LoadingScreen,
        WipeScreenIn,
        WipeScreenOut
    }

    public Animator animator;

    public Text cornerText;

    public void ShowOverlay(OverlayType type, Color color, float speedMultiplier = 1f)
    {
        switch (type)
        {
            case OverlayType.SolidColor:
                // Only RGB comes from the argument; the cover's current alpha is kept.
                this.transform.Find("SolidCover").GetComponent<Image>().color = new Color(color.r, color.g, color.b, this.transform.Find("SolidCover").GetComponent<Image>().color.a);
                break;
            case OverlayType.CornerText:
                break;
            case OverlayType.Logo:
                break;
            case OverlayType.WipeScreenOut:
                animator.SetTrigger("Wipeout");
                break;
            case OverlayType.WipeScreenIn:
                // Clears any pending Wipeout trigger so it cannot fire after a wipe-in is
                // requested.
                animator.ResetTrigger("Wipeout");
                break;
            default:
                break;
        }
        this.animator.SetInteger("OverlayIndex", (int)type);
        this.animator.SetFloat("OverlaySpeed", speedMultiplier);
    }

    public void HideOverlay(float fadeoutSpeed)
    {
        // -1 marks the overlay as hidden, so calling this again while hidden does not fire Hide a
        // second time.
        if (this.animator.GetInteger("OverlayIndex") != -1)
        {
            this.animator.SetInteger("OverlayIndex", -1);
            this.animator.SetTrigger("Hide");
            this.animator.SetFloat("OverlaySpeed", fadeoutSpeed);
        }
    }

    public void FlashScreen(Color color, float speedMultiplier)
    {
        StartCoroutine(FlashScreen_(color, speedMultiplier));
    }

    IEnumerator FlashScreen_(Color color, float speedMultiplier)
    {
        this.ShowOverlay(OverlayType.SolidColor, color, speedMultiplier);
        // Waits one frame so the normalizedTime check runs after the animator has had a frame to
        // act on the new parameters.
        yield return null;
        while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1.0f)
        {
            yield return null;
        }
        this.HideOverlay(speedMultiplier);
    }
    public void ShowCornerText(string text, float sustainTime = 3)
    {
        StartCoroutine(ShowCornerText_(text, sustainTime));
    }
    IEnumerator ShowCornerText_(string text, float sustainTime)
    {
        this.cornerText.text = text;
        this.ShowOverlay(OverlayType.CornerText, Color.white, 0.75f);
        while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1.0f)
        {
            yield return null;
        }
        // The text stays up for sustainTime seconds after the show animation ends, then fades at
        // speed 0.5.
        yield return new WaitForSeconds(sustainTime);
        this.HideOverlay(0.5f);
    }




    public void ShowLoadingScreen(string centerText, float mimimumTime = 3)
    {
        StartCoroutine(ShowLoadingScreen_(centerText, mimimumTime));
    }
    IEnumerator ShowLoadingScreen_(string text, float sustainTime)
    {
        this.transform.Find("LoadingScreen/CenterText").GetComponent<Text>().text = text;
        this.ShowOverlay(OverlayType.LoadingScreen, Color.white, 1);
        // Waits until the animator has made the LoadingScreen object active before driving its
        // background animator.
        while (this.transform.Find("LoadingScreen").gameObject.activeSelf == false)
        {
            yield return null;
        }
        this.transform.Find("LoadingScreen/Background").GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);

        var elapsed = 0f;
        // Ends only once the animation has finished and at least sustainTime seconds have passed;
        // the loading screen is not hidden here.
        while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1.0f || elapsed < sustainTime)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }
    }

}
