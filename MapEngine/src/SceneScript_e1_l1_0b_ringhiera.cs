/*
 * A level segment runs as a fixed chain. Enemies talk, one of them steps into position, and the
 * player is walked through a red door that then opens, saving a checkpoint along the way.
 * InitialSetup hooks OnPlayerSpot onto every enemy-tagged CharacterInput, and it also blinds the
 * named enemies' vision cones, strips ricochet from map objects, freezes two windows at their end
 * pose and turns on SnapVaultDirection. OnMapLeave turns SnapVaultDirection back off. When any
 * hooked enemy spots the player, PlayerSpot_ freezes all enemies, plays a short exchange, fades to
 * black and restarts the scene. A static warp event, subscribed in OnEnable and removed in
 * OnDisable, returns the player from scripted mode when a map load begins.
 */
using UnityEngine;
using System.Collections;

public class SceneScript_e1_l1_0b_ringhiera : SceneScript
{
    // -------------------------------------------- //
    
    IEnumerator Start ()
    {
        yield return Initialize(Globals.SceneType.FootScene);

        // Not awaited, so it runs alongside the chain. With true, it only snaps window 1_0 to the
        // end of OneShot1 again, as InitialSetup already did.
        StartCoroutine(WindowAnimation_Porno(true));
        yield return StartCoroutine(EnemyConvo1());
        yield return StartCoroutine(EnemyActivation1());
        // upTime 0.5 is how long the player keeps walking up after the door opens.
        yield return StartCoroutine(DoorApproach(scriptedObjects["redDoor"], 0.5f));
    }

    // -------------------------------------------- //
    
    void OnPlayerSpot (CharacterInput enemy)
    {
        // Each spot event starts its own coroutine, so several enemies spotting the player start
        // several sequences.
        StartCoroutine(PlayerSpot_(enemy));   
    }

    // -------------------------------------------- //
    
    void OnEnable()
    {
        // The event is static, so the handler must be removed in OnDisable or it keeps calling
        // into this script after it is disabled.
        WarpZone.OnPlayerWarpBegin += OnPlayerWarpBegin;
    }

    // -------------------------------------------- //
    
    void OnDisable()
    {
        WarpZone.OnPlayerWarpBegin -= OnPlayerWarpBegin;
    }

    // -------------------------------------------- //
    
    void OnPlayerWarpBegin(string fromID, string toID, WarpZone.WarpMode warpMode, Vector3 pos)
    {
        // Only LoadMap warps restore input; other warp modes leave the player as they are.
        if(warpMode == WarpZone.WarpMode.LoadMap)
        {
            scriptedCharacters["player"].CharacterInput.RestoreFromScriptedMode();
        }
    }

    // -------------------------------------------- //

    protected override void OnMapLeave()
    {
        base.OnMapLeave();

        // Undoes the SnapVaultDirection flags set at the end of InitialSetup, for both the player
        // and any sidekick.
        playerCharacter.CharacterInput.SnapVaultDirection = false;
        if(FindSidekick() != null)
        {
            FindSidekick().CharacterInput.SnapVaultDirection = false;
        }
    }
    
    // -------------------------------------------- //
    
    protected override IEnumerator InitialSetup()
    {
        ForcePlayerGunLock();

        // Find enemies that will become active later and register delegates for when they do:
        foreach(GameObject obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            if(obj.GetComponent<CharacterInput>() != null)
            {
                // These handlers are not removed anywhere in this class.
                obj.GetComponent<CharacterInput>().OnPlayerSpot += OnPlayerSpot;
            }
        }

        FindObjectByName("redDoor", "redDoor");

        GameObject[] enemies = FindObjectsByName(new string[] {
                "tutorialEnemy3",
                "tutorialEnemy4",
                "animatedWindow_1_0",
                "animatedWindow_3_0"
            }
        );

        // Names without a CharacterInput are skipped by the null check.
        for(int i = 0; i < enemies.Length; i++)
        {
            if(enemies[i].GetComponent<CharacterInput>() != null)
            {
                enemies[i].GetComponent<CharacterInput>().DisableVisionCone = true;
            }
        }

        // Iterating a Transform visits only direct children of objectsRoot. Each child with a
        // non-None ricochet type has its ricochet area hidden and its type set to None.
        foreach(Transform t in mapEngine.objectsRoot.transform)
        {
            if(t.GetComponent<MapObject>() != null && t.GetComponent<MapObject>().ricochetType != RicochetSurface.RicochetSurfaceType.None)
            {
                if(t.GetComponent<MapObject>().ricochetArea != null)
                {
                    t.GetComponent<MapObject>().ricochetArea.gameObject.SetActive(false);
                }

                t.GetComponent<MapObject>().ricochetType = RicochetSurface.RicochetSurfaceType.None;
            }
        }

        scriptedObjects["animatedWindow_1_0"].gameObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        // Play with layer 0 and normalized time 1.0 jumps to the last frame of OneShot1.
        // PermanentOneShot keeps the animator from leaving that state.
        scriptedObjects["animatedWindow_1_0"].gameObject.GetComponent<Animator>().Play(Globals.AnimatorHashes.GenericAnimator.States.OneShot1, 0, 1.0f);
        scriptedObjects["animatedWindow_1_0"].gameObject.GetComponent<Animator>().enabled = true;
        scriptedObjects["animatedWindow_3_0"].gameObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
        scriptedObjects["animatedWindow_3_0"].gameObject.GetComponent<Animator>().Play(Globals.AnimatorHashes.GenericAnimator.States.OneShot1, 0, 1.0f);
        scriptedObjects["animatedWindow_3_0"].gameObject.GetComponent<Animator>().enabled = true;

        playerCharacter.CharacterInput.SnapVaultDirection = true;
        if(FindSidekick() != null)
        {
            FindSidekick().CharacterInput.SnapVaultDirection = true;
        }

        yield return null;
    }

    // -------------------------------------------- //

    IEnumerator PlayerSpot_(CharacterInput enemy)
    {
        // Caps the push-apart loop below at 1.75 seconds.
        float elapsed = 0.0f;

        // The spotting enemy is blinded and its AI stopped so that only this coroutine drives it.
        enemy.ForceVisionCone = false;

        enemy.DisableVisionCone = true;
        enemy.visionCone.gameObject.SetActive(false);
        enemy.Blind = true;
        enemy.AIBrain.Alive = false;

        // Every enemy-tagged character is switched to scripted mode and turned toward the player.
        // Only those that have been on screen and are within 5 units of the spotter draw a gun.
        // For an offset of (3, 4), Atan2 gives about 0.93 rad.
        foreach(GameObject obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            GameCharacter gameChar = obj.GetComponent<GameCharacter>();
            if(gameChar != null)
            {
                gameChar.CharacterInput.SwitchToScriptedMode();

                if(gameChar.CharacterInput.EverEnteredScreen)
                {
                    if((gameChar.transform.position - enemy.transform.position).magnitude < 5.0f)
                    {
                        gameChar.CharacterInput.DrawGun(null, false);
                    }
                }

                gameChar.CharacterInput.SetAimTarget(playerCharacter.transform);
               
                Vector2 direction = (Vector2)playerObject.transform.position - (Vector2)gameChar.transform.position;
                gameChar.CharacterInput.SetLookingDirection(Mathf.Atan2(direction.y, direction.x));
            }
        }

        enemy.SwitchToScriptedMode();

        // The camera waits until any vault in progress ends.
        while(playerCharacter.CharacterInput.IsVaulting)
        {
            yield return null;
        }

        // Halfway between player and enemy; for example, a player at (0, 0) and an enemy at (4, 2)
        // give (2, 1).
        Vector2 midPoint = playerCharacter.transform.position + (enemy.transform.position - playerCharacter.transform.position) * 0.5f;
        MoveCamera(midPoint, 1.0f, null, 4.0f, false);

        // While the enemy's feet are within 0.5 of the player's, the enemy gets a half-strength
        // axis pointing away from the player. After 0.35 s the player's movement is locked. The
        // loop stops at separation or at 1.75 s.
        while(((Vector2)enemy.FootPosition - (Vector2)scriptedCharacters["player"].CharacterInput.FootPosition).magnitude < 0.5f && elapsed < 1.75f)
        {
            enemy.currentAxis = ((Vector2)enemy.FootPosition - (Vector2)scriptedCharacters["player"].CharacterInput.FootPosition).normalized * 0.5f;
            elapsed += Time.deltaTime;
            if(elapsed > 0.35f && !playerCharacter.CharacterInput.LockMovement)
            {
                playerCharacter.CharacterInput.LockMovement = true;
            }

            yield return null;
        }

        enemy.currentAxis = Vector2.zero;

        // ContainsKey is checked before indexing. The sequence stops here if the player is
        // missing, destroyed or dead.
        if(!scriptedCharacters.ContainsKey("player") || scriptedCharacters["player"] == null || scriptedCharacters["player"].Health.HitPoints <= 0)
        {
            yield break;
        }

        // Stops the player completely, zeroing input, physics velocity and movement, and releases
        // the ducking flag.
        playerCharacter.CharacterInput.currentAxis = Vector2.zero;
        playerCharacter.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
        playerCharacter.CharacterInput.LockMovement = true;
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);

        enemy.DrawGun(null, false);
        enemy.aimPrecision = 1.0f;

        // The enemy is aimed only once its gun is fully drawn.
        while(!enemy.GunDrawn)
        {
            yield return null;
        }

        enemy.SetAimTarget((Vector2)playerObject.transform.position);

        enemy.Mute = false;
        SingletonMonoBehaviour<GameUI>.instance.root_Conversations.ClearAllBalloons();
        bool waitConvo = true;

        // The portrait is the torso sprite's name up to the first '_'; for example, "enm07_torso"
        // gives "enm07". The prefix enm05 maps to enm01 and enm33 maps to enm02. Any exception,
        // such as a missing sprite, keeps the enm01 default.
        string enemyPortraitID = "enm01";
        try
        {
            enemyPortraitID = enemy.renderer_Torso.sprite.name.Split('_')[0];
            if(enemyPortraitID == "enm05")
            {
                enemyPortraitID = "enm01";
            }
            else if(enemyPortraitID == "enm33")
            {
                enemyPortraitID = "enm02";
            }
        }
        catch
        { }

        motionComic.rpgConvoRoot.Show(
            new MotionComicRPGConvo.RPGCOnvoData[] {
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = false,
                    portraitID = enemyPortraitID,
                    localizedTextID = "sceneScript_e1_l1_0_ringhiera-19"
                },
                new MotionComicRPGConvo.RPGCOnvoData {
                    left = true,
                    portraitID = "piero",
                    localizedTextID = "sceneScript_e1_l1_0_ringhiera-20"
                }
            },
            () => {
                waitConvo = false;
            }
        );
        while(waitConvo)
        {
            yield return null;
        }

        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1.0f);

        yield return new WaitForSeconds(1.0f);

        // The restart comes after a 1-second fade to black. StopAllCoroutines then ends every
        // coroutine on this script, including the Start chain.
        SingletonMonoBehaviour<FootSceneInitializer>.instance.RestartCurrentScene();

        StopAllCoroutines();
    }

    // -------------------------------------------- //

    IEnumerator EnemyConvo1()
    {
        FindObjectByName("tutorialEnemy3", "tutorialEnemy3");
        FindObjectByName("tutorialEnemy4", "tutorialEnemy4");
        // If either enemy is missing or null, this step is skipped and Start moves on to
        // EnemyActivation1.
        if(!scriptedCharacters.ContainsKey("tutorialEnemy3") || !scriptedCharacters.ContainsKey("tutorialEnemy4") || scriptedCharacters["tutorialEnemy3"] == null || scriptedCharacters["tutorialEnemy4"] == null)
        {
            yield break;
        }

        // The box is 0.6 × 0.5 and centred 3.4 right of and 0.4 below tutorialEnemy3's pivot.
        Rect activationArea = new Rect() {
            size = new Vector2(0.6f, 0.5f),
            center = scriptedCharacters["tutorialEnemy3"].transform.position + new Vector3(3.4f, -0.4f, 0.0f)
        };

        // Either the player's feet or the sidekick's feet inside the box start the exchange.
        while(!(activationArea.Contains(playerCharacter.CharacterInput.FootPosition) || (FindSidekick() != null && activationArea.Contains(FindSidekick().CharacterInput.FootPosition))))
        {
            yield return null;
        }

        // Window 2_0 is optional here, unlike 1_0 and 3_0, which are indexed directly elsewhere.
        if(scriptedObjects.ContainsKey("animatedWindow_2_0"))
        {
            scriptedObjects["animatedWindow_2_0"].GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            scriptedObjects["animatedWindow_2_0"].GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        }

        // Each quote needs both enemies to pass CanSayConversationQuote, but the waits run
        // regardless. Each wait is 0.1 s longer than its quote, apart from the last.
        if(CanSayConversationQuote(scriptedCharacters["tutorialEnemy3"]) && CanSayConversationQuote(scriptedCharacters["tutorialEnemy4"]))
        {
            scriptedCharacters["tutorialEnemy3"].CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-00"), 1.8f);
        }
        yield return new WaitForSeconds(1.9f);
        if(CanSayConversationQuote(scriptedCharacters["tutorialEnemy3"]) && CanSayConversationQuote(scriptedCharacters["tutorialEnemy4"]))
        {
            scriptedCharacters["tutorialEnemy4"].CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-01"), 3.2f);
        }

        yield return new WaitForSeconds(3.3f);

        if(CanSayConversationQuote(scriptedCharacters["tutorialEnemy3"]) && CanSayConversationQuote(scriptedCharacters["tutorialEnemy4"]))
        {
            scriptedCharacters["tutorialEnemy3"].CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-02"), 3.2f);
        }

        yield return new WaitForSeconds(3.3f);

        if(CanSayConversationQuote(scriptedCharacters["tutorialEnemy3"]) && CanSayConversationQuote(scriptedCharacters["tutorialEnemy4"]))
        {
            scriptedCharacters["tutorialEnemy4"].CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-03"), 3.0f);
        }

        // 1.1 s is shorter than the 3.0 s quote, so EnemyActivation1 starts while this balloon is
        // still up.
        yield return new WaitForSeconds(1.1f);
    }

    // -------------------------------------------- //

    IEnumerator EnemyActivation1()
    {
        if(!scriptedCharacters.ContainsKey("tutorialEnemy4"))
        {
            FindObjectByName("tutorialEnemy4", "tutorialEnemy4");
        }
        if(!scriptedCharacters.ContainsKey("tutorialEnemy4"))
        {
            yield break;
        }

        scriptedCharacters["tutorialEnemy4"].CharacterInput.Blind = true;
        scriptedCharacters["tutorialEnemy4"].CharacterInput.SwitchToScriptedMode();

        float elapsed = 0.0f;
        // The enemy walks left at half speed for up to 1 second. It stops early if it starts
        // strangling or dies.
        while(elapsed < 1.0f && !scriptedCharacters["tutorialEnemy4"].CharacterInput.IsStrangling && scriptedCharacters["tutorialEnemy4"].Health.HitPoints > 0)
        {
            scriptedCharacters["tutorialEnemy4"].CharacterInput.currentAxis = Vector2.left * 0.5f;
            elapsed += Time.deltaTime;
            yield return null;
        }

        // One frame of downward input, then one frame of zero input, before AI control is
        // restored.
        scriptedCharacters["tutorialEnemy4"].CharacterInput.currentAxis = Vector2.down;
        yield return null;

        scriptedCharacters["tutorialEnemy4"].CharacterInput.currentAxis = Vector2.zero;
        yield return null;

        scriptedCharacters["tutorialEnemy4"].CharacterInput.RestoreFromScriptedMode();

        // Waits until no quote balloon owned by tutorialEnemy4 remains, such as the -03 line from
        // EnemyConvo1, so the next quote doesn't overlap it.
        while(SingletonMonoBehaviour<GameUI>.instance.root_Conversations.charactersQuotesPool.GetObjectByOwner(scriptedCharacters["tutorialEnemy4"].CharacterInput.gameObject) != null)
        {
            yield return null;
        }

        if(CanSayConversationQuote(scriptedCharacters["tutorialEnemy4"]))
        {
            scriptedCharacters["tutorialEnemy4"].CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l1_0_ringhiera-04"), 3.0f);
        }
    }
    // -------------------------------------------- //

    IEnumerator DoorApproach(GameObject doorObject, float upTime)
    {
        // Polled each frame until the player is within 1 unit vertically and 2 units horizontally
        // of the door. For a door at (10, 5), a player at (11.5, 5.8) qualifies.
        while(Mathf.Abs(playerObject.transform.position.y - doorObject.transform.position.y) > 1.0f ||
                  Mathf.Abs(playerObject.transform.position.x - doorObject.transform.position.x) > 2.0f)
        {
            yield return null;
        }

        scriptedCharacters["player"].CharacterInput.SwitchToScriptedMode();

        // The player steps toward the door's x at half speed until within 0.075 of it. The loop
        // also ends if the player dies.
        if(doorObject.transform.position.x < playerObject.transform.position.x)
        {
            while(doorObject.transform.position.x + 0.075f < playerObject.transform.position.x && scriptedCharacters["player"].Health.HitPoints > 0)
            {
                scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.left * 0.5f;
                yield return null;
            }
        }
        else
        {
            while(doorObject.transform.position.x - 0.075f > playerObject.transform.position.x && scriptedCharacters["player"].Health.HitPoints > 0)
            {
                scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.right * 0.5f;
                yield return null;
            }
        }

        if(scriptedCharacters["player"].Health.HitPoints > 0)
        {
            // The checkpoint is saved at the player's current position, with the index one above
            // the last loaded checkpoint.
            FootSceneInitializer.SaveCheckpoint(playerObject.transform.position, FootSceneInitializer.LastLoadedLevel_CheckpointIndex + 1);

            // One frame of upward input and a half-second pause come before the door is hidden and
            // its sound plays. The player then walks up for upTime seconds.
            scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.up * 0.5f;
            yield return null;
            
            scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
            yield return new WaitForSeconds(0.5f);

            doorObject.gameObject.SetActive(false);
            AudioHelper.PlaySound(AudioHelper.AUDIO_FX_NAME_ENVIRONMENTAL_DOOR_OPEN, doorObject.transform.position);

            yield return new WaitForSeconds(0.5f);

            scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.up * 0.5f;

            yield return new WaitForSeconds(upTime);

            scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
        }
    }

    // -------------------------------------------- //

    IEnumerator WindowAnimation_Porno(bool startClosed)
    {
        // With false, the window's animation is triggered once the player's x reaches 0.45 left of
        // the window. With true, the window is snapped straight to its end pose.
        if(!startClosed)
        {
            while(playerObject.transform.position.x < scriptedObjects["animatedWindow_1_0"].transform.position.x - 0.45f)
            {
                yield return null;
            }

            scriptedObjects["animatedWindow_1_0"].gameObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            scriptedObjects["animatedWindow_1_0"].gameObject.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
        }
        else
        {
            scriptedObjects["animatedWindow_1_0"].gameObject.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            scriptedObjects["animatedWindow_1_0"].gameObject.GetComponent<Animator>().Play(Globals.AnimatorHashes.GenericAnimator.States.OneShot1, 0, 1.0f);
        }
    }
}
