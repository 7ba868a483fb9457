/*
 * Runs the scripted sequence of a dockside level, driven by the Start coroutine. Start first waits
 * for Initialize and then launches the cart-pushing guards and the fog fade in parallel. It plays
 * the barge intro only on a fresh start; on a resumed run the barge simply leaves. It then waits
 * in turn for the enemies to be cleared, the tied NPC to be rescued and the player to board the
 * exit boat, and finally loads the next level. The coroutines share the continueCartPush and
 * enemyCleared flags, the npc spawned during the rescue, and the "bargeEngine" sound instance
 * created in InitialSetup.
 */
using System.Collections;
using System.Collections.Generic;
using ArtificialIntelligence.DataStructures;
using UnityEngine;

public class SceneScript_e1_l3_4_darsena : SceneScript
{
    /// <summary>
    /// X coordinate at or below which either pusher ends the cart push.
    /// </summary>
    const float CART_PUSH_STOP_POINT = 1.6f;
    /// <summary>
    /// Read only by the engine RPM calculation in BargeDepart.
    /// </summary>
    const float BARGE_DEPART_POINT = 4.75f;
    /// <summary>
    /// Barge speed in units per second. It is scaled by accelValue during the curving phase of the
    /// departure.
    /// </summary>
    const float BARGE_MOVEMENT_SPEED = 2.4f;
    /// <summary>
    /// Added to accelValue each second while the barge curves. At 0.25 per second the value reaches
    /// its cap of 1 after 4 seconds.
    /// </summary>
    const float BARGE_ACCELERATION_SPEED = 0.25f;
    const float EXITBOAT_MOVEMENT_SPEED = 4f;
    const float EXITBOAT_ACCELERATION_SPEED = 0.65f;

    // editor properties
    public UI_LevelSelector.LevelLoaderDescription nextLevelDescriptor;

    // other vars
    GameCharacter pusher1;
    /// <summary>
    /// pusher1 and pusher2 are spawned in InitialSetup and read from the first frame of CartPush.
    /// </summary>
    GameCharacter pusher2;
    /// <summary>
    /// Spawned in NpcRescue and moved again in PlayerBoard, so PlayerBoard must run after NpcRescue
    /// has finished.
    /// </summary>
    GameCharacter npc;
    /// <summary>
    /// Set by EnemyClear once WaitEnemyClear returns. This ends the idle-quote loop in
    /// NpcWaitClear.
    /// </summary>
    bool enemyCleared = false;
    /// <summary>
    /// Cleared by OnShoot, by the stop point, by a hurt pusher or by the player being discovered.
    /// Once false, the push loop exits and nothing sets it back.
    /// </summary>
    bool continueCartPush = true;

    /// <summary>
    /// Each yield return here waits for a whole stage, so the three stages and the level load
    /// happen strictly one after another.
    /// </summary>
    IEnumerator Start()
    {
        // CartPush reads the pushers straight away, so it is started only after Initialize has
        // completed.
        yield return Initialize(Globals.SceneType.FootScene);

        StartCoroutine(CartPush());

        // With no saved checkpoint the intro plays in full. A checkpoint is then saved at the
        // player's position, so a later reload takes the else branch and only the barge departure
        // runs.
        if (!FootSceneInitializer.LastLoadedLevel_CheckpointPosition.HasValue)
        {
            yield return StartCoroutine(BargeIntro());
            FootSceneInitializer.SaveCheckpoint(playerCharacter.transform.position, 1);
        }
        else
        {
            StartCoroutine(BargeDepart());
        }

        // Runs alongside the other stages; it does nothing until the player moves to x <= 0.
        StartCoroutine(DissolveFog());

        yield return EnemyClear();

        yield return NpcRescue();

        yield return PlayerBoard();

        // Clearing the checkpoint means a later fresh load of this scene sees no value and plays
        // the intro again.
        FootSceneInitializer.ClearCheckpoint();

        SessionManagement.GameFlow.LoadLevel(nextLevelDescriptor);
    }

    /// <summary>
    /// Stops the barge engine sound in case the barge had not yet left the map. It also removes the
    /// shot handler added in InitialSetup, so the handler does not outlive the map.
    /// </summary>
    protected override void OnMapLeave()
    {
        base.OnMapLeave();

        AudioHelper.KillSavedInstance("bargeEngine");
        BulletManager.instance.OnShoot -= OnShoot;
    }

    /// <summary>
    /// Any shot from any source ends the cart push; the shooting object is ignored.
    /// </summary>
    void OnShoot(GameObject o)
    {
        continueCartPush = false;
    }

    protected override IEnumerator InitialSetup()
    {
        // Registers both spawner objects in scriptedObjects under the keys read on the next two
        // lines.
        FindObjectsByName(new string[] { "pusher1", "pusher2" }, new string[] { "pusher1", "pusher2" });
        pusher1 = scriptedObjects["pusher1"].GetComponent<CharacterSpawner>().SpawnSingle();
        pusher2 = scriptedObjects["pusher2"].GetComponent<CharacterSpawner>().SpawnSingle();
        // Stops both pushers from drawing their guns while the push is scripted.
        pusher1.CharacterInput.LockGunDraw = true;
        pusher2.CharacterInput.LockGunDraw = true;

        FindObjectByName("pushedCart", "object_cart05");
        FindObjectByName("tiedNpc", "tiedNpc");
        GameObject barge = FindObjectByName("barge", "object_barge02");

        // The saved instance is checked for null before every use here and in BargeDepart. If it
        // is missing, the sound steps are skipped.
        AudioHelper.SaveInstance("bargeEngine", AudioHelper.CreateInstance(AudioHelper.AUDIO_FX_NAME_VEHICLE_BOAT));
        if (AudioHelper.GetSavedInstance("bargeEngine") != null)
        {
            AudioHelper.GetSavedInstance("bargeEngine").setParameterValue(AudioHelper.PARAMETER_NAME_ENGINE_RPM, 0.1f);
            FMOD.ATTRIBUTES_3D a = new FMOD.ATTRIBUTES_3D();
            if (barge != null)
            {
                // The sound is placed at the barge in the XY plane, with z fixed at 0.
                a.position = new FMOD.VECTOR() { x = barge.transform.position.x, y = barge.transform.position.y, z = 0f };
            }
            else
            {
                // With no barge found, the engine sound is placed 4 units to the left of the
                // player.
                a.position = new FMOD.VECTOR() { x = playerObject.transform.position.x - 4f, y = playerObject.transform.position.y, z = 0f };
            }
            AudioHelper.GetSavedInstance("bargeEngine").set3DAttributes(a);
            AudioHelper.GetSavedInstance("bargeEngine").start();
        }

        // Matched by the removal in OnMapLeave.
        BulletManager.instance.OnShoot += OnShoot;

        // Angle π faces left, and the aim target 2 units to the left agrees with that.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI, false);
        playerCharacter.CharacterInput.SetAimTarget(playerCharacter.transform.position + Vector3.left * 2f);

        // Skips the fade when this track is already playing, so it is not restarted.
        if (MusicPlayer.CurrentMusicName != "mus_level_03")
        {
            MusicPlayer.instance.FadeInMusic("mus_level_03", 2);
        }

        yield return null;
    }

    /// <summary>
    /// Runs in four phases. The pushers walk left with the cart, then walk up towards y 0.75, then
    /// wait until the player is spotted or comes close. Finally they switch to AI, path to an
    /// escape point and leave the screen.
    /// </summary>
    IEnumerator CartPush()
    {
        // Only pusher1's speed is saved; both pushers get it back after the push.
        float originalSpeed = pusher1.CharacterInput.speed;

        pusher1.CharacterInput.Animator.speed = 0.75f;
        pusher2.CharacterInput.Animator.speed = 0.75f;
        pusher1.CharacterInput.speed = 1f;
        pusher2.CharacterInput.speed = 1f;

        // speed down and start moving left
        pusher1.CharacterInput.currentAxis = Vector2.left * 0.5f;
        pusher2.CharacterInput.currentAxis = Vector2.left * 0.5f;

        pusher1.Health.Invulnerable = true;
        pusher2.Health.Invulnerable = true;
        pusher1.Health.AllowInstantKill = false;
        pusher2.Health.AllowInstantKill = false;

        int convoCounter = 0;
        float convoTimer = 0;
        bool playerDiscovered = false;

        while (continueCartPush) 
        {
            // The cart drifts left at 0.35 times pusher1's speed, which is 0.35 units per second
            // with the speed of 1 set above.
            scriptedObjects["pushedCart"].transform.Translate(Vector2.left * Time.deltaTime * pusher1.CharacterInput.speed * 0.35f);

            if (pusher1.transform.position.x <= CART_PUSH_STOP_POINT || pusher2.transform.position.x <= CART_PUSH_STOP_POINT
                || pusher1.Health.HitPoints < pusher1.Health.StartingValue || pusher2.Health.HitPoints < pusher1.Health.StartingValue)
            {
                continueCartPush = false;
            }

            // The player counts as discovered when any enemy-tagged character has an awareness
            // value above 0 for the player's instance ID. ContainsKey guards the indexer against a
            // missing entry.
            int playerInstanceID = scriptedCharacters["player"].GetInstanceID();
            foreach (GameObject gameObject in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
            {
                GameCharacter enemy = gameObject.GetComponent<GameCharacter>();
                if (enemy != null)
                {
                    if (enemy.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerInstanceID) &&
                        enemy.CharacterInput.AIBrain.AwarnessMap[playerInstanceID] > 0)
                    {
                        // player has been discovered
                        continueCartPush = false;
                        playerDiscovered = true;
                    }
                }
            }

            // The first line plays at 1.5 s for 2.7 s and the second at 5 s for 4 s. convoCounter
            // makes each play once. If the push ends before 5 s, the later line never plays.
            convoTimer += Time.deltaTime;
            if (convoTimer >= 1.5f && convoCounter == 0)
            {
                pusher1.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_4_darsena-00"), 2.7f, true);
                convoCounter = 1;
            }
            else if (convoTimer >= 5 && convoCounter == 1)
            {
                pusher2.CharacterInput.SayQuote(I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_4_darsena-01"), 4f, true);
                convoCounter = 2;
            }

            yield return null;
        }

        // Animation and move speed are restored however the push loop ended.
        pusher1.CharacterInput.Animator.speed = 1f;
        pusher2.CharacterInput.Animator.speed = 1f;
        pusher1.CharacterInput.speed = originalSpeed;
        pusher2.CharacterInput.speed = originalSpeed;

        // When calm, the pushers stop for 0.25 s before walking back. When discovered, they go
        // straight to moving at full axis.
        if (!playerDiscovered)
        {
            pusher1.CharacterInput.currentAxis = Vector2.zero;
            pusher2.CharacterInput.currentAxis = Vector2.zero;

            yield return new WaitForSeconds(0.25f);
        }

        // move back to upper ship guard position
        bool wait = true;
        while (wait)
        {
            // Undiscovered pushers walk up at half axis; discovered ones move at full axis.
            pusher1.CharacterInput.currentAxis = Vector2.up * (playerDiscovered ? 1f : 0.5f);
            pusher2.CharacterInput.currentAxis = Vector2.up * (playerDiscovered ? 1f : 0.5f);

            // Both pushers must have foot y above 0.75 before the loop ends.
            if (pusher1.CharacterInput.FootPosition.y > 0.75f && pusher2.CharacterInput.FootPosition.y > 0.75f)
            {
                // reached close to end point
                wait = false;
            }

            yield return null;
        }

        pusher1.CharacterInput.currentAxis = Vector2.zero;
        pusher2.CharacterInput.currentAxis = Vector2.zero;

        if (!playerDiscovered)
        {
            // Turns pusher2 to angle 1.5π while the pair stand guard.
            pusher2.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);
        }

        // wait until player appears in their FOV
        while (!playerDiscovered) 
        {
            int playerInstanceID = scriptedCharacters["player"].GetInstanceID();
            foreach (GameObject gameObject in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
            {
                GameCharacter enemy = gameObject.GetComponent<GameCharacter>();
                if (enemy != null)
                {
                    if (enemy.CharacterInput.AIBrain.AwarnessMap.ContainsKey(playerInstanceID) &&
                        enemy.CharacterInput.AIBrain.AwarnessMap[playerInstanceID] > 0)
                    {
                        // player has been discovered
                        playerDiscovered = true;
                    }
                }
            }

            if (playerCharacter.CharacterInput.FootPosition.x < pusher1.transform.position.x + 2f)
            {
                // player has gotten too close
                playerDiscovered = true;
            }

            yield return null;
        }

        // NPC back to AI mode
        pusher1.CharacterInput.currentMode = CharacterInput.ControllerMode.AI;
        pusher2.CharacterInput.currentMode = CharacterInput.ControllerMode.AI;

        // set escape parameters
        Position escapePoint = new Position() { x = mapEngine.backgroundBounds.bounds.max.x, y = mapEngine.backgroundBounds.bounds.min.y };
        Vector2 escapeDirection = Vector2.right;

        if (scriptedCharacters["player"].transform.position.x > pusher1.transform.position.x)
        {
            // player is closer to escape point
            escapePoint = new Position() { x = -3.7f, y = 2.5f };
            escapeDirection = new Vector2(-0.5f, 1f);
        }

        ((ArtificialIntelligence.Core.IdleBrain)pusher1.CharacterInput.AIBrain).Goto(escapePoint);
        ((ArtificialIntelligence.Core.IdleBrain)pusher2.CharacterInput.AIBrain).Goto(escapePoint);

        // Foot collision stays off for the rest of this coroutine; it is not turned back on here.
        pusher1.CharacterInput.EnableFootCollision(false);
        pusher2.CharacterInput.EnableFootCollision(false);

        bool arrived1 = false;
        bool arrived2 = false;

        // A pusher has arrived when its foot is within FootRadius of the last node of its current
        // path. A null path is skipped and checked again next frame.
        while (!arrived1 || !arrived2)
        {
            if (!arrived1 && pusher1.CharacterInput.AIBrain.CurrentMovementPath != null)
            {
                if (((Vector2)pusher1.CharacterInput.FootPosition - pusher1.CharacterInput.AIBrain.CurrentMovementPath[pusher1.CharacterInput.AIBrain.CurrentMovementPath.Count - 1].Position.ToVector2()).magnitude < pusher1.CharacterInput.FootRadius)
                {
                    // The arrived flag makes GoOutOfScreen run only once for each pusher.
                    GoOutOfScreen(pusher1.CharacterInput, escapeDirection, playerDiscovered, true);
                    arrived1 = true;
                }
            }

            if (!arrived2 && pusher2.CharacterInput.AIBrain.CurrentMovementPath != null)
            {
                if (((Vector2)pusher2.CharacterInput.FootPosition - pusher2.CharacterInput.AIBrain.CurrentMovementPath[pusher2.CharacterInput.AIBrain.CurrentMovementPath.Count - 1].Position.ToVector2()).magnitude < pusher2.CharacterInput.FootRadius)
                {
                    GoOutOfScreen(pusher2.CharacterInput, escapeDirection, playerDiscovered, true);
                    arrived2 = true;
                }
            }

            // While undiscovered, any axis longer than 0.5 is halved each frame (for example 1.0
            // becomes 0.5), so the escape stays at a walk.
            if (!playerDiscovered)
            {
                // reduce move speed
                if (pusher1.CharacterInput.currentAxis.magnitude > 0.5f)
                {
                    pusher1.CharacterInput.currentAxis *= 0.5f;
                }
                if (pusher2.CharacterInput.currentAxis.magnitude > 0.5f)
                {
                    pusher2.CharacterInput.currentAxis *= 0.5f;
                }
            }

            yield return null;
        }
    }

    /// <summary>
    /// Holds the player in scripted mode and pans the camera to the departing barge. It then plays
    /// one portrait line and gives control back.
    /// </summary>
    IEnumerator BargeIntro()
    {
        playerCharacter.CharacterInput.SwitchToScriptedMode();

        yield return new WaitForSeconds(1f);

        GameObject barge = null;
        // Falls back to a fresh lookup when InitialSetup did not register the barge.
        if (scriptedObjects.ContainsKey("barge"))
        {
            barge = scriptedObjects["barge"];
        }
        else
        {
            barge = FindObjectByName("barge", "object_barge02");
        }

        if (barge != null)
        {
            // BargeDepart is started either here or in Start's else branch, never both, so it runs
            // once per scene load.
            StartCoroutine(BargeDepart());

            bool waitCamera = true;
            // The camera target keeps the barge's x. Its y is the background's bottom plus half
            // the camera's view height, so the view's lower edge sits on the background's lower
            // edge. waitCamera is cleared by the completion callback.
            MoveCamera(new Vector2(barge.transform.position.x, mapEngine.backgroundBounds.bounds.min.y + GraphicsHelper.OrthographicBounds(mapEngine.MapCamera).extents.y), 0.25f, () => { waitCamera = false; }, 4f);
            while (waitCamera)
            {
                yield return null;
            }

            yield return new WaitForSeconds(3f);
            EnableCameraCursorTarget(true);
        }

        // This wait happens even when no barge was found.
        yield return new WaitForSeconds(2.5f);

        // A local bool named yield is legal in C# because yield is only a keyword before return or
        // break. The convo callback clears it.
        bool yield = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
            new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_4_darsena-02" }
        }, () => { yield = false; }, true);
        while (yield)
        {
            yield return null;
        }

        playerCharacter.CharacterInput.RestoreFromScriptedMode();
    }

    // moves the barge away until it has completely left the map
    IEnumerator BargeDepart()
    {
        GameObject barge = null;
        if (scriptedObjects.ContainsKey("barge"))
        {
            barge = scriptedObjects["barge"];
        }
        else
        {
            barge = FindObjectByName("barge", "object_barge02");
        }

        float accelValue = 0f;
        if (barge != null)
        {
            Vector3 bargeStart = barge.transform.position;
            // The barge's foot area is disabled for the whole departure.
            barge.GetComponent<MapObject>().footArea.enabled = false;
            barge.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
            // Loops until the barge's x is more than one sprite width past the background's left
            // edge, so it is fully off the map.
            while (barge.transform.position.x > (mapEngine.backgroundBounds.bounds.min.x - barge.GetComponent<SpriteRenderer>().bounds.size.x))
            {
                // slow down in vertical direction
                float verticalProgress = Mathf.Abs(barge.transform.position.y - bargeStart.y) / 0.75f;
                if (verticalProgress < 1)
                {
                    barge.transform.Translate(new Vector3(-verticalProgress, -(1 - verticalProgress), 0) * Time.deltaTime * BARGE_MOVEMENT_SPEED * accelValue);
                    accelValue += Time.deltaTime * BARGE_ACCELERATION_SPEED;
                    if (accelValue > 1f)
                    {
                        accelValue = 1f;
                    }
                }
                else
                {
                    // Once the barge has dropped 0.75, it moves left at full BARGE_MOVEMENT_SPEED.
                    barge.transform.Translate(new Vector3(-1f, -accelValue, 0f) * Time.deltaTime * BARGE_MOVEMENT_SPEED);
                    accelValue = accelValue * Time.deltaTime * 0.99f;
                }

                // sound
                if (AudioHelper.GetSavedInstance("bargeEngine") != null)
                {
                    AudioHelper.GetSavedInstance("bargeEngine").setParameterValue(AudioHelper.PARAMETER_NAME_ENGINE_RPM, Mathf.Lerp(0.1f, 0.33f, Mathf.Abs(bargeStart.x - BARGE_DEPART_POINT) / 3f));
                    // The sound position follows the barge every frame.
                    AudioHelper.GetSavedInstance("bargeEngine").set3DAttributes(new FMOD.ATTRIBUTES_3D() { position = new FMOD.VECTOR() { x = barge.transform.position.x, y = barge.transform.position.y, z = 0f } });
                }

                yield return null;
            }
            // The engine sound is stopped only after the barge has cleared the map.
            AudioHelper.KillSavedInstance("bargeEngine");
        }
    }

    /// <summary>
    /// The NPC's idle quotes run in parallel and stop when enemyCleared is set.
    /// </summary>
    IEnumerator EnemyClear()
    {
        StartCoroutine(NpcWaitClear());

        yield return WaitEnemyClear();

        enemyCleared = true;
    }

    IEnumerator NpcWaitClear()
    {
        Rect activationArea = new Rect();
        // The trigger area is 0.5 by 0.6 and centred 0.5 below the tied NPC. NpcRescue uses the
        // same area.
        activationArea.size = new Vector2(0.5f, 0.6f);
        activationArea.center = scriptedObjects["tiedNpc"].transform.position + new Vector3(0f, -0.5f);

        // Starting at 0 shows the quote as soon as the player enters. After that a 6 s cooldown
        // applies, while each quote lasts 3 s.
        float quoteTimeout = 0f;
        while (!enemyCleared)
        {
            if (quoteTimeout > 0f)
            {
                quoteTimeout -= Time.deltaTime;
            }

            if (activationArea.Contains(playerCharacter.CharacterInput.FootPosition) && quoteTimeout <= 0f)
            {
                GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedObjects["tiedNpc"], new Vector2(0f, 0.5f), Vector2.zero, I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "sceneScript_e1_l3_4_darsena-03"), 3f);
                quoteTimeout = 6f;
            }

            yield return null;
        }
    }

    // waits for player to reach rescue area, returns when all dialogues are over and the character current control states restored
    IEnumerator NpcRescue()
    {
        Rect activationArea = new Rect();
        activationArea.size = new Vector2(0.5f, 0.6f);
        activationArea.center = scriptedObjects["tiedNpc"].transform.position + new Vector3(0f, -0.5f);

        // Starting at 6 delays the first plea by 6 s. Unlike NpcWaitClear, the plea then repeats
        // every 6 s for as long as the player is outside the area.
        float quoteTimeout = 6f;
        while (!activationArea.Contains(playerCharacter.CharacterInput.FootPosition))
        {
            if (quoteTimeout > 0f)
            {
                quoteTimeout -= Time.deltaTime;
            }

            if (quoteTimeout <= 0f)
            {
                GameUI.instance.root_Conversations.ShowCharacterQuote(scriptedObjects["tiedNpc"], new Vector2(0f, 0.5f), Vector2.zero, I2.Loc.ScriptLocalization.Get(Globals.Localization.LocCategories.DIALOGUES + "scenescript_e1_l3_4_darsena-04"), 3f);
                quoteTimeout = 6f;
            }

            yield return null;
        }

        // The player is locked, loses foot collision and holsters the gun while walking to the
        // NPC.
        playerCharacter.CharacterInput.SwitchToScriptedMode();
        playerCharacter.CharacterInput.EnableFootCollision(false);
        playerCharacter.CharacterInput.HolsterGun();

        bool wait = true;
        GoTo(playerCharacter, scriptedObjects["tiedNpc"].transform.position + new Vector3(0f, -0.5f, 0f), true, 2f, () => { wait = false; });
        while (wait)
        {
            yield return null;
        }

        yield return new WaitForSeconds(0.2f);
        // The player faces angle π/2 and crouches. After 0.2 s the tied prop is swapped for a
        // spawned NPC in a matching crouched pose.
        playerCharacter.CharacterInput.SetLookingDirection(Mathf.PI * 0.5f, false);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
        yield return new WaitForSeconds(0.2f);

        // The tied prop is hidden rather than destroyed.
        scriptedObjects["tiedNpc"].SetActive(false);
        npc = SpawnSingleCharacter("npcSpawner", "npc", Globals.TagDictionary.UNTAGGED);
        npc.CharacterInput.SwitchToScriptedMode();
        npc.CharacterInput.SetLookingDirection(Mathf.PI * 1.5f, false);
        npc.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, true);
        yield return new WaitForSeconds(0.5f);

        // stand up
        npc.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);
        yield return new WaitForSeconds(0.5f);
        playerCharacter.CharacterInput.Animator.SetBool(Globals.AnimatorHashes.CharacterAnimator.Parameters.DuckingButtonPressed, false);

        // Fixed point the freed NPC walks to before the thank-you dialogue.
        Vector2 targetPos = new Vector2(-7.6f, 0f);

        wait = true;
        GoTo(npc, targetPos, true, 2f, () => { wait = false; });
        while (wait)
        {
            yield return null;
        }

        // DIALOGUE: thanks
        npc.CharacterInput.SetLookingDirection(Mathf.PI, false);
        playerCharacter.CharacterInput.SetLookingDirection(0, false);
        wait = true;

        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
            new MotionComicRPGConvo.RPGCOnvoData() { left = false, portraitID = "npc02", localizedTextID = "sceneScript_e1_l3_4_darsena-05" },
            new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_4_darsena-06" }
        }, () => { wait = false; });

        while (wait)
        {
            yield return null;
        }

        // Gun drawing stays locked after control returns. Collisions with the NPC, and with the
        // sidekick when one is found, remain ignored.
        playerCharacter.CharacterInput.LockGunDraw = true;
        playerCharacter.CharacterInput.IgnoreCollision(npc.CharacterInput, true);
        if (FindSidekick() != null)
        {
            playerCharacter.CharacterInput.IgnoreCollision(FindSidekick().CharacterInput, true);
        }
        playerCharacter.CharacterInput.RestoreFromScriptedMode();
        playerCharacter.CharacterInput.EnableFootCollision(true);
    }

    // waits until player is close enough to the exit boat, then boards it and fades out
    IEnumerator PlayerBoard() 
    {
        // The boat's sprite bounds are read once; the boat is not moved while the player
        // approaches.
        GameObject exitBoat = FindObjectByName("exitBoat", "exitBoat");
        Bounds exitBounds = exitBoat.GetComponent<SpriteRenderer>().bounds;

        // wait for player to get close to the exit boat
        PooledObject arrow = null;
        float elapsed = 0;
        // Waits while the player's foot is above the boat's top edge or more than 2 units right of
        // its right edge. For example, with the boat's max x at 5, a foot at x 6 below the top
        // ends the wait. A guide arrow appears once after 4 s.
        while (scriptedCharacters["player"].CharacterInput.FootPosition.y > exitBounds.max.y ||
            scriptedCharacters["player"].CharacterInput.FootPosition.x > exitBounds.max.x + 2f)
        {
            elapsed += Time.deltaTime;
            if (arrow == null && elapsed >= 4f)
            {
                arrow = Tutorial.instance.ShowTempArrow(exitBoat.transform.position, WarpZone.FixedOutboundDirection.South);
            }

            yield return null;
        }
        Tutorial.instance.HideTempArrow();

        // locking player
        scriptedCharacters["player"].Health.Invulnerable = true;
        scriptedCharacters["player"].CharacterInput.currentMode = CharacterInput.ControllerMode.ScriptControlled;
        scriptedCharacters["player"].CharacterInput.HolsterGun();
        scriptedCharacters["player"].CharacterInput.SetAimTarget(exitBoat.transform.position);
        scriptedCharacters["player"].GetComponent<CircleCollider2D>().enabled = false;
        scriptedCharacters["player"].CharacterInput.movementBumper.enabled = false;

        // The seat is at the sprite's vertical centre. It sits in from the right edge by 0.25 of
        // the sprite's width, the current value of that constant.
        Vector2 boatSeatPosition = new Vector2(exitBoat.GetComponent<SpriteRenderer>().bounds.max.x - exitBoat.GetComponent<SpriteRenderer>().bounds.size.x * BARGE_ACCELERATION_SPEED,
            exitBoat.GetComponent<SpriteRenderer>().bounds.center.y);

        // The do-while steers at least one frame. It stops on horizontal distance alone, within
        // FootRadius.
        do
        {
            scriptedCharacters["player"].CharacterInput.currentAxis = (boatSeatPosition - (Vector2)scriptedCharacters["player"].CharacterInput.FootPosition).normalized;

            yield return null;
        }
        while (Mathf.Abs(scriptedCharacters["player"].CharacterInput.FootPosition.x - boatSeatPosition.x) > scriptedCharacters["player"].CharacterInput.FootRadius);

        scriptedCharacters["player"].CharacterInput.currentAxis = Vector2.zero;
        // The player is hidden once seated. The added emitter plays the boat sound and stops it
        // when the boat object is destroyed.
        scriptedCharacters["player"].gameObject.SetActive(false);
        exitBoat.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 2);
        FMODUnity.StudioEventEmitter soundEmitter = exitBoat.AddComponent<FMODUnity.StudioEventEmitter>();
        if (soundEmitter != null)
        {
            soundEmitter.Event = AudioHelper.AUDIO_FX_NAME_VEHICLE_BOAT;
            soundEmitter.StopEvent = FMODUnity.EmitterGameEvent.ObjectDestroy;
            soundEmitter.Play();
        }

        // DIALOGUE: prepare to start your new adventure
        bool wait = true;
        motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[] {
            new MotionComicRPGConvo.RPGCOnvoData() { left = true, portraitID = "piero", localizedTextID = "sceneScript_e1_l3_4_darsena-07" }
        }, () => { wait = false; });

        while (wait)
        {
            yield return null;
        }

        // No callback is passed, so the NPC's walk is not awaited before the fade.
        GoTo(npc, npc.transform.position + Vector3.down * 2.2f, true, 3f);

        yield return new WaitForSeconds(0.5f);

        GameUI.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.SolidColor, Color.black, 1f);

        // The black overlay is followed by a 2.5 s wait, after which Start clears the checkpoint
        // and loads the next level.
        yield return new WaitForSeconds(2.5f);
    }

    /// <summary>
    /// Waits until the player's x reaches 0 or less, then fades every object found with
    /// "bottomFog_" from alpha 1 to 0. Alpha drops by deltaTime each frame, so the fade takes about
    /// one second. The colour is set to white with the falling alpha, which replaces any other tint
    /// on those sprites.
    /// </summary>
    IEnumerator DissolveFog()
    {
        while (playerObject.transform.position.x > 0f)
        {
            yield return null;
        }

        GameObject[] fogs = FindObjectsByName("bottomFog", "bottomFog_");
        Color c = Color.white;
        c.a = 1f;

        while (c.a > 0f)
        {
            for (int i = 0; i < fogs.Length; i++)
            { 
                fogs[i].GetComponent<SpriteRenderer>().color = c;
            }

            c.a -= Time.deltaTime;
            yield return null;
        }
    }
}
