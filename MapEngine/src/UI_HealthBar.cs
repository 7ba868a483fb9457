using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Health bar of a character or vehicle: the Image "Fill" shows the health. Boss bars stay where
/// they are placed; small bars, attached with an offset, follow their owner on screen.
/// </summary>
public class UI_HealthBar : MonoBehaviour
{
    private CharacterHealth linkedHealth;
    private Transform owner;
    private CarInput ownerVehicle;
    private Vector2? ownerOffset;

    private Vector2 anchor;
    private bool restoring;

    public RectTransform rt
    {
        get { return GetComponent<RectTransform>(); }
    }

    /// <summary>
    /// Links the bar to the character's health. With an offset the bar follows the character,
    /// offset in world units from its position; without one it stays where it is. refresh shows
    /// the current health at once.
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
    }

    /// <summary>
    /// Health event handler: the bar follows the health as it recharges, until the next hit.
    /// </summary>
    public void UpdateRestore(float oldPercentage, int targetValue)
    {
        restoring = true;
        SetFill(linkedHealth.Percentage);
    }

    /// <summary>
    /// Takes the bar's current position as the one it keeps; call it after moving a bar that stays
    /// in place.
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
        rt.anchoredPosition = anchor;
    }

    private void SetFill(float value)
    {
        transform.Find("Fill").GetComponent<Image>().fillAmount = Mathf.Clamp01(value);
    }
}
