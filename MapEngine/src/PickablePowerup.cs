using System;
using UnityEngine;
using Globals;
using MapEngine;
using MapEngine.Serialization;

/// <summary>
/// Base class for collectibles that react when a character touches them. If PickUp declines, one
/// retry is allowed while the same character stays in contact.
/// </summary>
[RequireComponent(typeof (CircleCollider2D))]
[MapSerialization(MapSerialization.MapSerializationType.PowerUp)]
public abstract class PickablePowerup : MonoBehaviour
{
    public bool canBePickedByEnemies;
    public bool destroyOnPickup = true;
    protected GameCharacter lastPicker;
    public SpriteRenderer spriteRenderer;
    public LightSource lightAura;
    public string soundFX_pickup;

    //Used to check the trigger for prolonged contacts. You must check your PickUp function and return false, else if your character keeps recharging indefinitely, then the ownher WILL HANG.
    private bool enableTriggerStay;

    //Checkpoint index, based on the order in which it has been loaded
    public int CheckpointIndex {
        get; set;
    }

    /// <summary>
    /// Returns true when the power-up was consumed. Returning false arms the trigger-stay retry.
    /// </summary>
    protected abstract bool PickUp(GameCharacter pickingCharacter);
    /// <summary>
    /// Gate for the retry. It must become true only when a pickup can succeed.
    /// </summary>
    protected abstract bool CanRetryTriggerStayPickup();

    public Action<GameObject, PickablePowerup, bool> OnTrigger;

    protected void Init()
    {
        if (spriteRenderer.GetComponent<Animator>() != null)
        {
            spriteRenderer.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector,1);
        }

        if (lightAura != null && FindObjectOfType<MapRenderer>() != null)
        {
            // The aura is moved under the map light root, so it has to be removed explicitly in
            // OnDestroy.
            lightAura.transform.SetParent(FindObjectOfType<MapRenderer>().lightSourcesRoot.transform);
        }
    }

    void OnTriggerEnter2D(Collider2D coll)
    {
        var actuallyPicked = false;

        GameCharacter c = coll.GetComponent<GameCharacter>();
        // Dead characters and characters that are on fire never pick up.
        if (c != null && c.Health.HitPoints > 0 && !c.CharacterInput.IsOnFire)
        {
            if (coll.CompareTag(TagDictionary.PLAYER) || coll.CompareTag(TagDictionary.PLAYER_SIDEKICK) || canBePickedByEnemies)
            {
                actuallyPicked = PickUp(coll.GetComponent<GameCharacter>());
                lastPicker = coll.GetComponent<GameCharacter>();
                if (destroyOnPickup && actuallyPicked)
                {
                    AudioHelper.PlaySound(this.soundFX_pickup);
                    Destroy(this.gameObject);
                }

                //If the pickup function fails, enable a trigger stay check until conditions are satisfied.
                if (!actuallyPicked && lastPicker != null)
                {
                    this.enableTriggerStay = true;
                }
            }
        }
        // OnTrigger fires for every contact, including ones that did not pick up.
        if (this.OnTrigger != null)
        {
            this.OnTrigger(coll.gameObject, this, actuallyPicked);
        }
    }

    void OnTriggerStay2D(Collider2D coll)
    {
        if (this.enableTriggerStay && this.lastPicker != null)
        {
            //Start repeating the picking function only if conditions are satisfied
            if (this.CanRetryTriggerStayPickup())
            {
                this.OnTriggerEnter2D(coll);
                // Cleared after one retry. If the retry fails, the re-entered handler arms the
                // flag again.
                this.enableTriggerStay = false;
            }
        }
    }

    void OnTriggerExit2D(Collider2D coll)
    {
        GameCharacter c = coll.GetComponent<GameCharacter>();
        // Only the last picker leaving cancels the retry.
        if (c != null && c == this.lastPicker)
        {
            this.enableTriggerStay = false;
        }
    }

    private void OnDestroy()
    {
        if (this.lightAura != null)
        {
            this.lightAura.Switch(false);
            Destroy(this.lightAura.gameObject);
        }
    }

    private void OnDisable()
    {
        // Disabling the power-up also removes its aura, because the aura no longer lives under
        // this object.
        OnDestroy();
    }
}
