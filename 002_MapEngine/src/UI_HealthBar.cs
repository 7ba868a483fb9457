using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Health bar of a character or vehicle: the Image "Fill" shows the health, the Image "Fill_Ghost"
/// keeps the health before the last hit for a moment and then drains down to it, and the bar
/// shakes on each hit. Boss bars stay where they are placed; small bars, attached with an offset,
/// follow their owner on screen.
/// </summary>
public class UI_HealthBar : MonoBehaviour
{
    private const float GHOST_DELAY = 0.5f;         // seconds the ghost waits after a hit
    private const float GHOST_SPEED = 0.5f;         // fraction of the bar the ghost drains per second
    private const float SHAKE_TIME = 0.3f;
    private const float SHAKE_AMOUNT = 3f;          // canvas units

    private CharacterHealth linkedHealth;
    private Transform owner;
    private CarInput ownerVehicle;
    private Vector2? ownerOffset;

    private Vector2 anchor;
    private float ghostWait;
    private float shakeTime;
    private bool restoring;

    public RectTransform rt
    {
        get { return GetComponent<RectTransform>(); }
    }

    /// <summary>
    /// Links the bar to the character's health. With an offset the bar follows the character,
    /// offset in world units from its position; without one it stays where it is. refresh shows
    /// the current health at once instead of draining the ghost from what the bar showed before.
    /// </summary>
    public void AttachToCharacter(GameCharacter character, bool refresh, Vector2? offset)
    {
        Attach(character.Health, character.transform, offset, refresh);
    }

    /// <summary>
    /// As AttachToCharacter; the offset is taken from the vehicle's center.
    /// </summary>
    public void AttachToVehicle(CarInput vehicle, bool refresh, Vector2? offset)
    {
        Attach(vehicle.Health, vehicle.transform, offset, refresh);
        ownerVehicle = vehicle;
    }

    private void Attach(CharacterHealth health, Transform newOwner, Vector2? offset, bool refresh)
    {
        Detach();
        linkedHealth = health;
        linkedHealth.OnHit += UpdateHit;
        linkedHealth.OnRestore += UpdateRestore;
        owner = newOwner;
        ownerOffset = offset;
        UpdateAnchor();
        if (refresh)
        {
            SetFill(linkedHealth.Percentage);
            SetGhost(linkedHealth.Percentage);
        }
    }

    /// <summary>
    /// Stops following the owner and listening to its health.
    /// </summary>
    public void Detach()
    {
        if (linkedHealth != null)
        {
            linkedHealth.OnHit -= UpdateHit;
            linkedHealth.OnRestore -= UpdateRestore;
        }
        linkedHealth = null;
        owner = null;
        ownerVehicle = null;
        restoring = false;
    }

    /// <summary>
    /// Health event handler, also called to force a refresh after the health was set directly:
    /// the bar shows the linked health's percentage, the arguments are not read.
    /// </summary>
    public void UpdateHit(float oldPercentage, float newValue)
    {
        restoring = false;
        SetFill(linkedHealth.Percentage);
        ghostWait = GHOST_DELAY;
        shakeTime = SHAKE_TIME;
    }

    /// <summary>
    /// Health event handler: the bar follows the health as it recharges, until the next hit.
    /// </summary>
    public void UpdateRestore(float oldPercentage, int targetValue)
    {
        restoring = true;
        SetFill(linkedHealth.Percentage);
        SetGhost(linkedHealth.Percentage);
    }

    /// <summary>
    /// Takes the bar's current position as the one it shakes around; call it after moving a bar
    /// that stays in place.
    /// </summary>
    public void UpdateAnchor()
    {
        anchor = (ownerOffset.HasValue) ? Vector2.zero : rt.anchoredPosition;
    }

    void Update()
    {
        if (linkedHealth == null)
        {
            return;
        }

        if (restoring)
        {
            SetFill(linkedHealth.Percentage);
            SetGhost(linkedHealth.Percentage);
        }

        Image fill = transform.Find("Fill").GetComponent<Image>();
        Image ghost = transform.Find("Fill_Ghost").GetComponent<Image>();
        if (ghostWait > 0f)
        {
            ghostWait -= Time.deltaTime;
        }
        else if (ghost.fillAmount > fill.fillAmount)
        {
            SetGhost(Mathf.Max(ghost.fillAmount - GHOST_SPEED * Time.deltaTime, fill.fillAmount));
        }

        Vector2 shake = Vector2.zero;
        if (shakeTime > 0f)
        {
            shakeTime -= Time.deltaTime;
            shake = new Vector2(Random.Range(-SHAKE_AMOUNT, SHAKE_AMOUNT), Random.Range(-SHAKE_AMOUNT, SHAKE_AMOUNT));
        }

        // A destroyed owner leaves the bar where it was last shown.
        if (ownerOffset.HasValue && owner != null)
        {
            // Anchored at the owner's viewport point, as the game's other world-following labels.
            Vector2 worldPos = ((ownerVehicle != null) ? (Vector2)ownerVehicle.GetCenterPosition() : (Vector2)owner.position) + ownerOffset.Value;
            Vector3 viewportPos = Camera.main.WorldToViewportPoint(worldPos);
            rt.anchorMin = viewportPos;
            rt.anchorMax = viewportPos;
        }
        rt.anchoredPosition = anchor + shake;
    }

    private void SetFill(float value)
    {
        transform.Find("Fill").GetComponent<Image>().fillAmount = Mathf.Clamp01(value);
    }

    private void SetGhost(float value)
    {
        transform.Find("Fill_Ghost").GetComponent<Image>().fillAmount = Mathf.Clamp01(value);
    }
}
