/*
 * Holds cheat toggles; when startWithRevolver is set, it waits until an object tagged as the
 * player exists, then gives that object's CharacterInput the revolver weapon data.
 */
using UnityEngine;
using System.Collections;
using Globals; 

public class GameCheats : SingletonMonoBehaviour<GameCheats> {

    public WeaponData revolverData;
    public bool startWithRevolver, infiniteMolotovs, unlockAllLevels;
    public bool godMode;

    // Use this for initialization
    void Start()
    {
        if (startWithRevolver)
            StartCoroutine(RevolverGift());
    }

    IEnumerator RevolverGift()
    {
        // Checks once per frame, since the player may spawn after Start runs; the coroutine keeps
        // waiting for as long as no player exists.
        while (GameObject.FindGameObjectWithTag(TagDictionary.PLAYER) == null)
            yield return null;

        GameObject.FindGameObjectWithTag(TagDictionary.PLAYER).GetComponent<CharacterInput>().ChangeWeapon(revolverData);
    }
}
