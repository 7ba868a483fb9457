/*
 * Scripts the opening jail-cell scene on foot: a motion comic plays, a policeman walks to the
 * player's cell, speaks and opens the door, then follows the player toward an exit while keeping
 * them in line. Start drives it by running SetIntroProp alongside a fixed chain of awaited
 * coroutines. The shared flag enableIntroPropInput is the handoff that lets the randomly chosen
 * intro prop react to stick input only after the door is open. Afterwards GuardBlock, the inmate
 * conversation queue and GuardFollow run side by side, each taking the player into scripted mode
 * to play a line and nudge them back, then returning control. The character under the key
 * policeman1 is moved in turn by GuardArrival, CellDoorOpen and GuardFollow through its
 * currentAxis or GoTo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using I2.Loc;
public class SceneScript_e1_lc_0b_carcere : SceneScript
{
    private const float CELL_DOOR_LINE = 0.5f;
    /// <summary>
    /// Prefab spawned at a fixed offset from cellDoor_door_3 in CellDoorOpen; that closed door is
    /// then hidden.
    /// </summary>
    public MapObject cellDoor_open;
    /// <summary>
    /// Pool of intro props, one instantiated at random by SetIntroProp. Only clones named
    /// char01_jail_getup, char01_jail_smoke01 or char01_jail_smoke02 are placed and animated. Any
    /// other prop is left where it spawned, and the intro moves straight to its closing half-second
    /// pause.
    /// </summary>
    public MapObjectBehaviour[] jailIntroProps;
    private MapObjectBehaviour introProp;
    /// <summary>
    /// Set by Start only after CellDoorOpen finishes. Until then, SetIntroProp's input loops keep
    /// waiting even if the stick is already held.
    /// </summary>
    private bool enableIntroPropInput;
    public MotionComic.MotionComicData motionComicData;
    /// <summary>
    /// SetIntroProp starts first and holds the player in the prop pose, then the awaited steps run
    /// one after another. Only then does enableIntroPropInput let the prop respond. GuardBlock and
    /// the conversation queue are not awaited, but ZoomOut is, so the walking guards and
    /// GuardFollow start only once the player's feet are at y 0.5 or below.
    /// </summary>
    private IEnumerator Start()
    {
        yield return base.Initialize(Globals.SceneType.FootScene);
        base.StartCoroutine(this.SetIntroProp());
        yield return this.MotionComic();
        yield return this.GuardArrival();
        yield return this.IntroConvo();
        yield return this.CellDoorOpen();
        this.enableIntroPropInput = true;
        // Trigger strip 2.5 wide and 0.5 tall, centred horizontally on the background. With a
        // background centre x of 10 and bottom y of 0, it spans x 8.75 to 11.25 and y 2.75 to
        // 3.25.
        base.StartCoroutine(this.GuardBlock(new Rect { size = new Vector2(2.5f, 0.5f), position = new Vector2(this.mapEngine.backgroundBounds.bounds.center.x - 1.25f, this.mapEngine.backgroundBounds.bounds.min.y + 2.75f) }));
        base.StartCoroutine(this.ConversationQueue(new string[] { "inmate1" }, new string[] { "sceneScript_e1_lc_0b_carcere-03" }, 3f, new float[] { 4f }));
        yield return base.StartCoroutine(this.ZoomOut());
        this.GuardsWalk();
        base.StartCoroutine(this.GuardFollow());
        yield break;
    }
    protected override void OnMapLeave()
    {
        base.OnMapLeave();
        // Raises the post-process night factor from the 0.33 set in InitialSetup to 0.7 when
        // leaving this map.
        base.mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.7f);
        return;
    }
    private void GuardsWalk()
    {
        // Each matching object is sent to 3 units short of the background's right edge, keeping
        // its own foot height, and stops colliding with the player and policeman1.
        GameObject[] array = base.FindObjectsByName(new string[] { "walkingGuard", "walkingGuard" });
        for (int i = 0; i < array.Length; i++)
        {
            this.GoTo(array[i].GetComponent<GameCharacter>(), new Vector2(this.mapEngine.backgroundBounds.bounds.max.x - 3f, array[i].GetComponent<CharacterInput>().FootPosition.y), true, 20f, null);
            array[i].GetComponent<CharacterInput>().IgnoreCollision(this.playerCharacter.CharacterInput, true);
            array[i].GetComponent<CharacterInput>().IgnoreCollision(this.scriptedCharacters["policeman1"].CharacterInput, true);
        }
        return;
    }
    protected override IEnumerator InitialSetup()
    {
        // Keeps the player walking with the gun locked.
        this.ForcePlayerGunLock();
        this.playerCharacter.CharacterInput.ForceWalk = true;
        // These names match the keys read later from scriptedObjects and scriptedCharacters; the
        // returned array is not kept.
        this.FindObjectsByName(new string[] { "cellDoor1", "cellDoor2", "cellDoor3", "cellDoor_door_3", "policeman1", "cellBed1", "inmate1" });
        base.mapEngine.MapCamera.GetComponent<ImagePostProcess>().material.SetFloat("_NightFactor", 0.33f);
        // Every enemy-tagged object is neutralised here: it is untagged, its AI brain is marked
        // not alive, an AI controller drops to Idle, and its body gets the largest float mass so
        // collisions cannot shove it.
        foreach (GameObject gameObject in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.ENEMY))
        {
            gameObject.tag = Globals.TagDictionary.UNTAGGED;
            if (gameObject.GetComponent<CharacterInput>() != null)
            {
                if (gameObject.GetComponent<CharacterInput>().AIBrain != null)
                {
                    gameObject.GetComponent<CharacterInput>().AIBrain.Alive = false;
                }
                if (gameObject.GetComponent<CharacterInput>().currentMode == CharacterInput.ControllerMode.AI)
                {
                    gameObject.GetComponent<CharacterInput>().currentMode = CharacterInput.ControllerMode.Idle;
                }
            }
            if (gameObject.GetComponent<Rigidbody2D>() != null)
            {
                gameObject.GetComponent<Rigidbody2D>().mass = 3.40282347E+38f;
            }
        }
        yield return null;
        yield break;
    }
    private IEnumerator SetIntroProp()
    {
        // The player is moved 4 units above the top of the background, and the camera aims at (0,
        // 2) while the prop animation represents them.
        this.playerCharacter.CharacterInput.SwitchToScriptedMode();
        base.playerCharacter.transform.position = new Vector3(0f, this.mapEngine.backgroundBounds.bounds.max.y + 4f, 0f);
        base.EnableCameraCursorTarget(false, false);
        this.mapEngine.SetTarget(new Vector2(0f, 2f));
        // With int arguments Random.Range excludes the upper bound, so every index of the array
        // can be picked and none beyond it. An empty array would make the lookup below throw.
        int randomIndex = UnityEngine.Random.Range(0, this.jailIntroProps.Length);
        this.introProp = UnityEngine.Object.Instantiate<MapObjectBehaviour>(this.jailIntroProps[randomIndex], this.mapEngine.objectsRoot.transform);
        // Instantiate appends (Clone) to the name, so it is stripped before comparing against
        // prefab names.
        string text = this.introProp.name.Replace("(Clone)", string.Empty);
        if (text == "char01_jail_getup")
        {
            this.introProp.transform.position = this.scriptedObjects["cellBed1"].transform.position + new Vector3(0.875f, 0.65f, 0f);
            this.introProp.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, 1);
            // Waits until the flag is set and either stick X reaches 0.5 or stick Y falls to -0.5;
            // one of the two is enough.
            while (!this.enableIntroPropInput || (this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5f && this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5f))
            {
                yield return null;
            }
            this.playerCharacter.CharacterInput.SetLookingDirection(0f, false);
            this.introProp.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            this.introProp.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
            // Polls the base layer each frame until the one-shot has reached the PermanentSprite
            // state, so the player reappears only after that animation has played.
            while (this.introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
            {
                yield return null;
            }
            // The player is placed at a fixed offset from the prop, and the prop is then
            // deactivated rather than destroyed.
            base.playerCharacter.transform.position = this.introProp.transform.position + new Vector3(-0.45f, -0.45f, 0f);
            this.introProp.gameObject.SetActive(false);
        }
        else if (text == "char01_jail_smoke01" || text == "char01_jail_smoke02")
        {
            Vector3 entryOffset = Vector3.zero;
            // smoke01 has two variants on the same bed spot. Range(0, 100) <= 50 holds for 51 of
            // the 100 values and gives entry offset x 0.5; otherwise it is 0.48. smoke02 never
            // takes this branch and always uses its own spot and offset.
            if (this.introProp.name.Replace("(Clone)", string.Empty) != "char01_jail_smoke02" && UnityEngine.Random.Range(0, 100) <= 50)
            {
                this.introProp.transform.position = this.scriptedObjects["cellBed1"].transform.position + new Vector3(-0.5f, 0.25f, 0f);
                entryOffset = new Vector3(0.5f, -0.45f, 0f);
            }
            else if (this.introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
            {
                this.introProp.transform.position = this.scriptedObjects["cellBed1"].transform.position + new Vector3(-0.5f, 0.25f, 0f);
                entryOffset = new Vector3(0.48f, -0.45f, 0f);
            }
            else
            {
                this.introProp.transform.position = this.scriptedObjects["cellBed1"].transform.position + new Vector3(-0.335f, 0.6f, 0f);
                entryOffset = new Vector3(0.795f, -0.365f, 0f);
            }
            // Int Range(1, 3) yields 1 or 2, choosing between two loops.
            this.introProp.GetComponent<Animator>().SetInteger(Globals.AnimatorHashes.GenericAnimator.Parameters.LoopSelector, UnityEngine.Random.Range(1, 3));
            // smoke01 waits for stick Y alone to reach -0.5; smoke02 also accepts stick X at 0.5
            // or more, as the getup prop does.
            if (this.introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
            {
                while (!this.enableIntroPropInput || this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5f)
                {
                    yield return null;
                }
            }
            else
            {
                while (!this.enableIntroPropInput || (this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X) < 0.5f && this.playerCharacter.CharacterInput.ControlNames.RewiredPlayer.GetAxis(this.playerCharacter.CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y) > -0.5f))
                {
                    yield return null;
                }
            }
            if (this.introProp.name.Replace("(Clone)", string.Empty) == "char01_jail_smoke01")
            {
                // smoke01 leaves the player facing 3π/2 radians; smoke02 leaves them facing 0.
                this.playerCharacter.CharacterInput.SetLookingDirection(4.712389f, false);
            }
            else
            {
                this.playerCharacter.CharacterInput.SetLookingDirection(0f, false);
            }
            this.introProp.GetComponent<Animator>().SetBool(Globals.AnimatorHashes.GenericAnimator.Parameters.PermanentOneShot, true);
            this.introProp.GetComponent<Animator>().SetTrigger(Globals.AnimatorHashes.GenericAnimator.Parameters.OneShotTrigger1);
            while (this.introProp.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).shortNameHash != Globals.AnimatorHashes.GenericAnimator.States.PermanentSprite)
            {
                yield return null;
            }
            base.playerCharacter.transform.position = this.introProp.transform.position + entryOffset;
            this.introProp.gameObject.SetActive(false);
        }
        // Every branch ends here, including a prop with an unmatched name. After half a second the
        // player gets control back, the cursor-driven camera target returns, and the music
        // switches to part 2.
        yield return new WaitForSeconds(0.5f);
        this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
        base.EnableCameraCursorTarget(true, true);
        SingletonMonoBehaviour<MusicPlayer>.instance.ChangeMusicPart(2, true);
        yield break;
    }
    private IEnumerator GuardBlock(Rect activationArea)
    {
        // Polls every frame while this scene object is active, so the strip blocks the player each
        // time they walk into it, not just once.
        while (base.gameObject.activeSelf)
        {
            if (activationArea.Contains(this.playerCharacter.CharacterInput.FootPosition))
            {
                this.playerCharacter.CharacterInput.SwitchToScriptedMode();
                bool wait = true;
                this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                {
                    new MotionComicRPGConvo.RPGCOnvoData
                    {
                        left = false,
                        portraitID = "policeman02",
                        localizedTextID = "sceneScript_e1_lc_1a_carcere-11"
                    }
                }, delegate
                {
                    wait = false;
                }, false, false, 0f);
                while (wait)
                {
                    yield return null;
                }
                float elapsed = 0f;
                // Pushes the player up at half axis until their feet are 0.5 above the strip's top
                // or one second passes, whichever comes first. With the strip's top at 3.25, the
                // push stops at y 3.75. The time cap stops an obstacle from holding the player in
                // scripted mode indefinitely.
                while (this.playerCharacter.CharacterInput.FootPosition.y < activationArea.max.y + 0.5f && elapsed < 1f)
                {
                    elapsed += Time.deltaTime;
                    this.playerCharacter.CharacterInput.currentAxis = Vector2.up * 0.5f;
                    yield return null;
                }
                // Zeroing the axis before returning control keeps the scripted push from lingering
                // as movement.
                this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
                this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
            }
            yield return null;
        }
        yield break;
    }
    private IEnumerator GuardArrival()
    {
        base.EnableCameraCursorTarget(false, false);
        this.scriptedCharacters["policeman1"].CharacterInput.SwitchToScriptedMode();
        // Walks policeman1 right at half axis until his feet reach 1 unit left of cellDoor3, then
        // turns him to π/2 radians. The camera cursor target disabled above is re-enabled at the
        // end of SetIntroProp.
        while (this.scriptedCharacters["policeman1"].CharacterInput.FootPosition.x < this.scriptedObjects["cellDoor3"].transform.position.x - 1f)
        {
            this.scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.right * 0.5f;
            yield return null;
        }
        this.scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.zero;
        this.scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection(1.57079637f, false);
        yield break;
    }
    private IEnumerator CellDoorOpen()
    {
        bool wait = true;
        // GoTo reports arrival through the callback, and this coroutine waits on that local flag.
        // The door swap happens only after he arrives, faces 0 and pauses half a second.
        this.GoTo(this.scriptedCharacters["policeman1"], this.scriptedObjects["cellDoor3"].transform.position + new Vector3(-1.1f, -0.75f, 0f), true, 3f, delegate
        {
            wait = false;
        });
        while (wait)
        {
            yield return null;
        }
        this.scriptedCharacters["policeman1"].CharacterInput.SetLookingDirection(0f, false);
        yield return new WaitForSeconds(0.5f);
        // The open-door prefab goes at a fixed offset from the closed door, which is then
        // deactivated so only the open version shows.
        UnityEngine.Object.Instantiate<MapObject>(this.cellDoor_open, this.scriptedObjects["cellDoor_door_3"].transform.position + new Vector3(-0.3f, -0.135f, 0f), Quaternion.identity, this.mapEngine.objectsRoot.transform);
        this.scriptedObjects["cellDoor_door_3"].gameObject.SetActive(false);
        yield break;
    }
    private IEnumerator IntroConvo()
    {
        this.playerCharacter.CharacterInput.SwitchToScriptedMode();
        bool wait = true;
        // All three awaited steps share one wait flag captured by their callbacks, so it is reset
        // to true before each call. Left false, the next wait loop would exit at once.
        this.MoveCamera(this.scriptedCharacters["policeman1"].transform.position, 1f, delegate
        {
            wait = false;
        }, 3f, false);
        while (wait)
        {
            yield return null;
        }
        wait = true;
        this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
        {
            new MotionComicRPGConvo.RPGCOnvoData
            {
                left = false,
                portraitID = "policeman01",
                localizedTextID = "sceneScript_e1_lc_0b_carcere-00"
            }
        }, delegate
        {
            wait = false;
        }, false, false, 0f);
        while (wait)
        {
            yield return null;
        }
        wait = true;
        this.MoveCamera(new Vector2(0f, 3f), 1f, delegate
        {
            wait = false;
        }, 3f, false);
        while (wait)
        {
            yield return null;
        }
        yield break;
    }
    private IEnumerator ZoomOut()
    {
        // Waits until the player's feet are at y 0.5 or lower before zooming out.
        while (this.playerCharacter.CharacterInput.FootPosition.y > 0.5f)
        {
            yield return null;
        }
        // Switching to Native is used only to read the target orthographic size, and the loop then
        // blends from the old size. At 1.25 per second, progress reaches 1 after 0.8 s; Lerp
        // clamps anything past 1. The final call reapplies Native once the blend is done.
        float cameraSize_from = this.mapEngine.MapCamera.orthographicSize;
        this.mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        float cameraSize_to = this.mapEngine.MapCamera.orthographicSize;
        float progress = 0f;
        bool waitCamera = true;
        while (waitCamera)
        {
            progress += Time.deltaTime * 1.25f;
            this.mapEngine.ChangeCameraZoom(Mathf.Lerp(cameraSize_from, cameraSize_to, progress));
            if (progress >= 1f)
            {
                waitCamera = false;
            }
            yield return null;
        }
        this.mapEngine.ChangeCameraZoom(MapRenderer.ZoomMode.Native);
        yield break;
    }
    private IEnumerator GuardFollow()
    {
        this.scriptedCharacters["policeman1"].CharacterInput.SwitchToScriptedMode();
        // The first phase lasts until the player is more than 1 unit left of policeman1's feet. If
        // the player instead goes more than 1.1 right of cellDoor3, the guard speaks and the
        // player is walked left at half axis back to the door's x. Collisions between the two are
        // off during that walk so the guard cannot block it.
        while (this.playerCharacter.transform.position.x > this.scriptedCharacters["policeman1"].CharacterInput.FootPosition.x - 1f)
        {
            if (this.playerCharacter.transform.position.x > this.scriptedObjects["cellDoor3"].transform.position.x + 1.1f)
            {
                this.playerCharacter.CharacterInput.SwitchToScriptedMode();
                this.scriptedCharacters["policeman1"].CharacterInput.IgnoreCollision(this.playerCharacter.CharacterInput, true);
                bool wait = true;
                this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                {
                    new MotionComicRPGConvo.RPGCOnvoData
                    {
                        left = false,
                        portraitID = "policeman01",
                        localizedTextID = "sceneScript_e1_lc_0b_carcere-01"
                    }
                }, delegate
                {
                    wait = false;
                }, false, false, 0f);
                while (wait)
                {
                    yield return null;
                }
                while (this.playerCharacter.transform.position.x > this.scriptedObjects["cellDoor3"].transform.position.x)
                {
                    this.playerCharacter.CharacterInput.currentAxis = Vector2.left * 0.5f;
                    yield return null;
                }
                this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
                this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
                this.scriptedCharacters["policeman1"].CharacterInput.IgnoreCollision(this.playerCharacter.CharacterInput, false);
            }
            yield return null;
        }
        // The second phase runs while the scene object is active. policeman1 moves only while his
        // feet are more than 3 units right of the exit point and stands still otherwise.
        WarpZone exitPoint = this.FindWarpZone("exitPoint");
        while (base.gameObject.activeSelf)
        {
            if (this.scriptedCharacters["policeman1"].CharacterInput.FootPosition.x > exitPoint.transform.position.x + 3f)
            {
                // If the player is more than 1.5 to his left, he walks left after them at half
                // axis. Otherwise his X axis rises by deltaTime each frame, easing a -0.5 stride
                // to 0 in about half a second at 60 fps. It is cut to zero once positive or once
                // he is less than 0.2 right of the player.
                if (this.playerCharacter.transform.position.x < this.scriptedCharacters["policeman1"].CharacterInput.FootPosition.x - 1.5f)
                {
                    this.scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.left * 0.5f;
                }
                else
                {
                    this.scriptedCharacters["policeman1"].CharacterInput.currentAxis = new Vector2(this.scriptedCharacters["policeman1"].CharacterInput.currentAxis.x + Time.deltaTime, 0f);
                    if (this.scriptedCharacters["policeman1"].CharacterInput.currentAxis.x > 0f || this.scriptedCharacters["policeman1"].transform.position.x < this.playerCharacter.transform.position.x + 0.2f)
                    {
                        this.scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.zero;
                    }
                }
                // Drifts the guard down at -0.25 while his feet are above the exit point's y. It
                // is set after the X choice so that choice does not overwrite it that frame.
                if (this.scriptedCharacters["policeman1"].CharacterInput.FootPosition.y > this.FindWarpZone("exitPoint").transform.position.y)
                {
                    this.scriptedCharacters["policeman1"].CharacterInput.currentAxis.y = -0.25f;
                }
            }
            else
            {
                this.scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.zero;
            }
            // If the player gets to the guard's right, he stops and plays a line. The player is
            // then walked left until 0.25 left of him or until 2 seconds pass.
            if (this.playerCharacter.transform.position.x > this.scriptedCharacters["policeman1"].transform.position.x)
            {
                this.scriptedCharacters["policeman1"].CharacterInput.currentAxis = Vector2.zero;
                this.playerCharacter.CharacterInput.SwitchToScriptedMode();
                bool wait = true;
                this.motionComic.rpgConvoRoot.Show(new MotionComicRPGConvo.RPGCOnvoData[]
                {
                    new MotionComicRPGConvo.RPGCOnvoData
                    {
                        left = false,
                        portraitID = "policeman01",
                        localizedTextID = "sceneScript_e1_lc_0b_carcere-02"
                    }
                }, delegate
                {
                    wait = false;
                }, false, false, 0f);
                while (wait)
                {
                    yield return null;
                }
                float elapsed = 0f;
                while (this.playerCharacter.transform.position.x > this.scriptedCharacters["policeman1"].transform.position.x - 0.25f && elapsed < 2f)
                {
                    this.playerCharacter.CharacterInput.currentAxis = Vector2.left * 0.5f;
                    elapsed += Time.deltaTime;
                    yield return null;
                }
                this.playerCharacter.CharacterInput.currentAxis = Vector2.zero;
                this.playerCharacter.CharacterInput.RestoreFromScriptedMode();
            }
            yield return null;
        }
        yield break;
    }
    private IEnumerator MotionComic()
    {
        bool finished = false;
        // Plays the in-game motion comic at the camera's position with a fixed near-black colour;
        // the choice index passed to the callback is ignored.
        this.ShowMotionComic_InGame(this.motionComicData, this.mapEngine.MapCamera.transform.position, new Color(0.12156863f, 0.12941177f, 0.12941177f, 1f), delegate(int choice)
        {
            finished = true;
        });
        while (!finished)
        {
            yield return null;
        }
        // Switches to scripted mode only if the player is not already in it, so the guard arrival
        // and conversation that follow run with the player held.
        if (this.playerCharacter.CharacterInput.currentMode != CharacterInput.ControllerMode.ScriptControlled)
        {
            this.playerCharacter.CharacterInput.SwitchToScriptedMode();
        }
        yield break;
    }
}
