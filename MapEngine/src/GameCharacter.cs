/*
 * Drives a character's combat life cycle on top of its CharacterInput: Awake gives it a
 * one-hit-point default health, and LoadData then applies a CharacterData asset, building health,
 * an optional AI brain, weapons and an animator controller from it. HitHealth is the single damage
 * path. It applies damage, handles death effects and death callbacks, and starts a scene reload
 * when a human player dies. SetOnFire locks the character into a burning state, and its
 * HandleBurn_ coroutine ends that state by calling HitHealth with the character's full starting
 * health. The restarting flag keeps overlapping Restart coroutines from slowing time or reloading
 * the scene twice.
 */
using UnityEngine;
using System.Collections;
using static Globals.AnimatorHashes.CharacterAnimator;
using SessionManagement;
using Globals;
using ArtificialIntelligence.DataStructures;
using ArtificialIntelligence.Core;
using ArtificialIntelligence.Runtime;
using System;

[RequireComponent(typeof(CharacterInput))]
[RequireComponent(typeof(MapObjectBehaviour))]
public class GameCharacter : MonoBehaviour {

    public CharacterInput CharacterInput {
        get;
        private set;
    }

    /// <summary>
    /// Set from data.factionID at the end of LoadData; public setter lets other code reassign it
    /// afterwards.
    /// </summary>
    public int Faction {
        get;
        set;
    }

    public CharacterData CharacterData {
        get;
        private set;
    }

    public CharacterHealth Health {
        get;
        private set;
    }

    /// <summary>
    /// Index into CharacterData.animatorControllers picked at random by LoadData;
    /// RestoreDefaultAnimatorController reads it back, so it is only meaningful after LoadData has
    /// run with non-null controllers.
    /// </summary>
    public int DefaultAnimatorIndex {
        get;
        private set;
    }

    CharacterSpawner _originatingSpawner;
    public CharacterSpawner OriginatingSpawner {
        get {
            return _originatingSpawner;
        }

        set {
            _originatingSpawner = value;
        }
    }

    public SpriteRenderer renderer_top;

    public Vector3 spawnerPosition {
        get;
        set;
    }

    public float ScoreMultiplier {
        get;
        set;
    }

    /// <summary>
    /// Invoked at the end of every HitHealth call, including hits absorbed by god mode or landing
    /// on an already dead character.
    /// </summary>
    public System.Action OnPlayerHit;
    /// <summary>
    /// Invoked with this character only on the hit that brings hit points to zero or below.
    /// </summary>
    public Action<GameCharacter> OnDeath;

    /// <summary>
    /// Until LoadData runs, the character dies from any single hit of at least one point of damage.
    /// </summary>
    void Awake() {

        CharacterInput = GetComponent<CharacterInput>();
        ScoreMultiplier = 1;

        Health = new CharacterHealth(
            this,
            CharacterHealth.HealthMode.HitPoints,
            1, //Single Hit Kill
            0,
            0,
            true);
    }

    /// <summary>
    /// Order matters here: health and brain are rebuilt before weapons and animator, and Faction is
    /// set after the brain is registered, so the brain receives its faction from data.factionID
    /// directly rather than from Faction.
    /// </summary>
    public void LoadData(CharacterData data) {

        this.CharacterData = data;
        CharacterInput.ColliderBounds_Ducking = data.DuckingColliderBound;
        CharacterInput.aimPrecision = data.aimPrecision;

        //Load character health
        Health = new CharacterHealth(
            this,
            CharacterHealth.HealthMode.HitPoints,
            data.hitPoints,
            data.invulnerabilityWindow,
            data.healthRechargeSpeed,
            data.allowInstantKill);

        CharacterInput.SpecialMove = data.specialAction;

        CharacterInput.Pushable = data.allowPush;

        // Each brain gets a random seed, the data's faction, this object's instance ID, its
        // current foot position and the data's tags; None and unknown values leave brain null.
        AIBrain brain = null;
        switch (data.AIBrain) {

            case CharacterData.ArtificialIntelligenceBrain.Enemy:
                brain = new EnemyBrain(UnityEngine.Random.Range(0, int.MaxValue), data.factionID, GetInstanceID(), ((Vector2)CharacterInput.FootPosition).ToPositionClass(), data.tags); 
                break;

            case CharacterData.ArtificialIntelligenceBrain.Boss01:
                brain = new Boss01Brain(UnityEngine.Random.Range(0, int.MaxValue), data.factionID, GetInstanceID(), ((Vector2)CharacterInput.FootPosition).ToPositionClass(), data.tags);
                break;

            case CharacterData.ArtificialIntelligenceBrain.Boss02:
                brain = new Boss02Brain(UnityEngine.Random.Range(0, int.MaxValue), data.factionID, GetInstanceID(), ((Vector2)CharacterInput.FootPosition).ToPositionClass(), data.tags);
                break;

            case CharacterData.ArtificialIntelligenceBrain.Idle:
                brain = new IdleBrain(UnityEngine.Random.Range(0, int.MaxValue), data.factionID, GetInstanceID(), ((Vector2)CharacterInput.FootPosition).ToPositionClass(), data.tags);
                break;

            case CharacterData.ArtificialIntelligenceBrain.None:
            default:
                break;
        }

        if (brain != null) {

            // Patterns and forbidden behaviours below are added to the cloned psychology assigned
            // here, not to data.AIPsicology itself.
            brain.Psicology = (BrainPsicology)data.AIPsicology.Clone();

            foreach (var array in data.allowedPatterns) {

                foreach (var pattern in array.AIPatterns) {

                    // Every pattern built from one array shares that array's patternCooldown and
                    // is filed under that array's movement behaviour.
                    ActionPattern newPattern = pattern.CreatePattern();
                    newPattern.patternCooldown = array.patternCooldown;
                    brain.Psicology.AddAllowedPattern(array.movemenBehaviour, newPattern);
                }
            }

            if (data.forbiddenBehaviours != null)
                foreach (var behaviour in data.forbiddenBehaviours)
                    brain.Psicology.ForbiddenBehaviours.Add(behaviour);
        }

        // Called even when brain is null, so a character reloaded with the None brain has its
        // previous brain replaced by null.
        CharacterInput.ImplantBrain(brain);        

        // The brain is registered even when null; the instance ID then falls back to this
        // component's own GetInstanceID.
        if (AIExecutor.instance != null)
            AIExecutor.instance.RegisterBrain(new AIExecutor.RegisteredBrain() {
                brain = brain,
                instanceID = brain != null ? brain.instanceID : GetInstanceID(),
                character = this
            });

        Faction = data.factionID;

        CharacterInput.ChangeWeapon(data.weaponData);
        CharacterInput.SetThrowableWeapon(data.throwableWeapon);
        
        if (data.animatorControllers != null) {
            
            // Integer Random.Range excludes the upper bound, so with three controllers the index
            // is 0, 1 or 2.
            DefaultAnimatorIndex = UnityEngine.Random.Range(0, data.animatorControllers.Length);
            ChangeAnimatorController(data.animatorControllers[DefaultAnimatorIndex]);
            
            CharacterInput.Animator.SetBool(Parameters.KeepAnimatorAlive, data.keepAnimatorEnabledAfterDeath);
            CharacterInput.allowRendererFlip = data.allowRendererFlip;
        }
    }
	
    /// <summary>
    /// Returns true only on the hit that kills; the blood spray and OnPlayerHit below still run
    /// when god mode protects a human player or the character is already at zero hit points.
    /// </summary>
    public bool HitHealth(int damageValue, Vector2 hitPoint, Vector2 hitDirection, bool ignoreInvulnerabilityWindow = false, bool showBlood = true) {

        bool killed = false;
        
        // God mode only shields the character currently controlled as a human player, and only
        // when a GameCheats instance exists.
        if (!(CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer && GameCheats.instance != null && GameCheats.instance.godMode)) {                            

            if (Health != null && Health.HitPoints > 0) {

                // Hit receives the level time so it can apply the invulnerability window unless
                // ignoreInvulnerabilityWindow is set; a result of zero or less counts as death.
                if (Health.Hit(damageValue, Time.timeSinceLevelLoad, ignoreInvulnerabilityWindow) <= 0) {

                    CharacterInput.KillCharacter();
                    
                    killed = true;
                    // Characters driven by either truck-path boss behaviour die without the blood
                    // puddle or the weapon drop effect.
                    if (CharacterInput.AIBrain == null || (CharacterInput.AIBrain.MovementBehaviour != MovementBehaviours.BossCancerTruckPath && CharacterInput.AIBrain.MovementBehaviour != MovementBehaviours.BossCancerTruckPath_Complex)) {

                        if (showBlood) {
                            SpriteFX.SpawnEffect(SpriteFX.FXType.FloorEffect_BloodPuddle, this.gameObject, this.transform.position, -0.01f);
                        }

                        if (CharacterInput.WeaponData != null && CharacterInput.WeaponData.dropFX != SpriteFX.FXType.None) {
                                                        
                            if (CharacterInput.WeaponData) {
                                // The drop effect is placed 10 pixels below the character,
                                // converted to world units with the torso renderer's pixels per
                                // unit, so at 100 pixels per unit it sits 0.1 units lower.
                                SpriteFX.SpawnEffect(CharacterInput.WeaponData.dropFX, this.gameObject, new Vector3(this.transform.position.x, this.transform.position.y - (10f / GraphicsHelper.CalculatePixelsPerUnit(CharacterInput.renderer_Torso)), this.transform.position.z), CharacterInput.renderer_Legs.bounds.extents.y);
                            }
                        }

                    }

                    // A dead human player adds one to the session death count, starts the reload
                    // sequence and sends a death event with level index -1 or an empty level name
                    // when those are unavailable.
                    if (CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer) {
                        
                            if (GameFlow.CurrentSession != null)
                                GameFlow.CurrentSession.CurrentLevelDeathCount += 1;                        

                            StartCoroutine("Restart");

                            AnalyticsManager.SendMilanoirEvent_PlayerDeath_Footscene(GameFlow.CurrentSession != null ? GameFlow.CurrentSession.CurrentLevelIndex : -1,
                                FootSceneInitializer.lastLoadedLevel != null ? FootSceneInitializer.lastLoadedLevel.levelName : string.Empty,
                                CharacterInput.FootPosition, this.tag, (int)GameSettings.DIFFICULTY);

                    }

                    else if(CharacterData != null) {
                        // Non-player deaths play the death sound with the gender parameter set to
                        // 1 for the female variant and 0 otherwise.
                        AudioHelper.PlaySoundWithParam(CharacterData.sound_death, this.transform.position, AudioHelper.PARAMETER_NAME_CHARACTER_GENDER, CharacterData.sound_femaleVersion ? 1 : 0);
                    }
                    
                    if (OnDeath != null)
                        OnDeath.Invoke(this);
                }
            }

            // Any hit on an AI with a brain raises its awareness of the current player to at least
            // 1, even when it took no damage.
            if (CharacterInput.currentMode == CharacterInput.ControllerMode.AI && CharacterInput.AIBrain != null) {

                if (!CharacterInput.AIBrain.AwarnessMap.ContainsKey(Globals.Globals.currentPlayerInstanceID) || CharacterInput.AIBrain.AwarnessMap[Globals.Globals.currentPlayerInstanceID] < 1)
                    CharacterInput.AIBrain.AwarnessMap[Globals.Globals.currentPlayerInstanceID] = 1;

            }
        }
        
        if (showBlood) {
            // The spray is flipped to face left when the hit direction points left; a zero
            // direction, as sent by HandleBurn_, keeps it unflipped.
            PooledObject effect = SpriteFX.SpawnEffect(SpriteFX.FXType.HitEffect_BloodSpray, this.gameObject, hitPoint, 0f);
            if (effect != null)
                effect.GetComponent<SpriteRenderer>().flipX = hitDirection.x < 0;
        }

        //-Avvisa subscribers
        if (OnPlayerHit != null)
            OnPlayerHit();

        return killed;
    }

    /// <summary>
    /// The guard skips characters already in the OnFire animator state or already flagged Dead, so
    /// repeated ignition does nothing.
    /// </summary>
    public void SetOnFire(){
        if(CharacterInput.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash != States.OnFire && !CharacterInput.Animator.GetBool(Parameters.Dead)){
	        
            //-Blocca il loop delle azioni degli AI
            if(CharacterInput.AIBrain != null){
                // Marking the brain not alive stops the AI action loop for the rest of the burn.
                CharacterInput.AIBrain.Alive = false;
            }
	        
            //-Forza il personaggio in cammino rinfoderando l'armatura e l'arma.
            CharacterInput.Animator.SetLayerWeight(2, 0f);	        
            CharacterInput.Animator.SetLayerWeight(1, 1f);
	        if(CharacterInput.GunDrawn || CharacterInput.IsDrawingGun){
                CharacterInput.HolsterGun(null, true);
            }
	        CharacterInput.LockGunDraw = true;

	        CharacterInput.Animator.SetBool(Parameters.OnFire, true);
	        // The coarse collider stays disabled; nothing in this class turns it back on.
	        CharacterInput.coarseCollider.enabled = false;
            
	        if(GetComponent<Rigidbody2D>() != null){
	            GetComponent<Rigidbody2D>().velocity = Vector2.zero;
	        }
	        
	        // An AI runs toward the player's position at 0.95 of full input and is switched to
	        // Idle mode so its own control no longer steers; humans, or an AI with no player
	        // present, start running left.
	        if(CharacterInput.currentMode == CharacterInput.ControllerMode.AI && GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER) != null){
                CharacterInput.currentAxis = (GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).transform.position-this.transform.position).normalized*0.95f;
	        	CharacterInput.currentMode = CharacterInput.ControllerMode.Idle;
	        }else{
	        	CharacterInput.currentAxis = Vector2.left;
	        }
            
	        // The quote key zero-pads values below 10, so an index of 0 gives the suffix 00.
	        int i = UnityEngine.Random.Range (0, 1);
	        string tag = string.Format (Globals.Localization.LocCategories.DIALOGUES + "quote_onFire-{0}{1}", i < 10 ? "0" : string.Empty, i.ToString ());
	        CharacterInput.SayQuote (I2.Loc.ScriptLocalization.Get (tag), 1.5f, true);
            
	        StartCoroutine (HandleBurn_ ());
	        
	        //-Sound
            if (CharacterData != null)
                AudioHelper.PlaySound (CharacterData.sound_death_burn, transform.position);
	        
            //-Disabilita le WarpZone se stai bruciando e sei il player
            if (CompareTag(Globals.TagDictionary.PLAYER) || CompareTag(Globals.TagDictionary.PLAYER_SIDEKICK)) {
                // Warp zone colliders under the map's areas root are disabled so a burning player
                // or sidekick cannot leave through them.
                MapRenderer mr = FindObjectOfType<MapRenderer>();
                if (mr != null) {
                    foreach (Transform areaPrefab in mr.areasRoot.transform) {
                        if (areaPrefab.GetComponent<WarpZone>() != null && areaPrefab.GetComponent<Collider2D>() != null) {
                            areaPrefab.GetComponent<Collider2D>().enabled = false;
                        }
                    }
                }
            }
	        
            CharacterInput.MirrorCharacterFlags (null);
            
            // When the player burns, the sidekick's character flags are mirrored too.
            if (CompareTag(Globals.TagDictionary.PLAYER) && GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK) != null && GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER_SIDEKICK).GetComponent<CharacterInput>() != null) {
                    GameObject.FindGameObjectWithTag (Globals.TagDictionary.PLAYER_SIDEKICK).GetComponent<CharacterInput> ().MirrorCharacterFlags (null);                
            }
	    }
    }

    /// <summary>
    /// Runs the burn for 3 seconds for a human player and 0.75 seconds otherwise, then kills the
    /// character.
    /// </summary>
    IEnumerator HandleBurn_() {

        float timeToWait = CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer ? 3f : 0.75f;

        if (CharacterInput.HasBrain()) {
            if (CharacterInput.AIBrain.MovementBehaviour == MovementBehaviours.BossCancerTruckPath ||
                CharacterInput.AIBrain.MovementBehaviour == MovementBehaviours.BossCancerTruckPath_Complex) {
                // Truck-path bosses skip the loop entirely: after one frame they go straight to
                // the lethal hit.
                timeToWait = 0f;
                yield return null;
            }
        }

        float elapsed = 0;

        //-Retrieve Player Info
        GameObject playerObj = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER);
        GameCharacter player = null;
        int playerID = 0;

        if (playerObj != null) {
            player = playerObj.GetComponent<GameCharacter>();
            if (player != null) {
                playerID = player.GetInstanceID();
            }
        }      

        while (elapsed < timeToWait) {   

            // Each frame of the burn calls ReverseAIVision with the player's instance ID and 0.9.
            if (player != null) CharacterInput.ReverseAIVision(playerID, 0.9f, true);            
            elapsed += Time.deltaTime;

            if (CharacterInput.currentMode == CharacterInput.ControllerMode.HumanPlayer) {

                Vector2 axies = new Vector2(
                    (float)CharacterInput.ControlNames.RewiredPlayer.GetAxis(CharacterInput.ControlNames.CONTROLLERNAME_AXIS_X),
                    (float)CharacterInput.ControlNames.RewiredPlayer.GetAxis(CharacterInput.ControlNames.CONTROLLERNAME_AXIS_Y)).normalized;

                // axies is normalized, so its magnitude is 1 for any stick input and 0 for none;
                // the threshold therefore separates input from no input.
                if (axies.magnitude >= AXIS_TRESHOLD) {                    
                    CharacterInput.currentAxis = axies * 0.95f;
                } else {
                    // Without input the burning player keeps running in the animator's stored idle
                    // direction, again scaled to 0.95.
                    CharacterInput.currentAxis = new Vector2(
                        CharacterInput.Animator.GetFloat(Parameters.IdleAxis_X),
                        CharacterInput.Animator.GetFloat(Parameters.IdleAxis_Y)).normalized
                        * 0.95f;
                }
            }

            yield return null;
        }

        CharacterInput.Animator.SetBool(Parameters.OnFire, false);
        // Damage equals the starting health and ignores invulnerability, which brings remaining
        // hit points to zero or below unless god mode or zero hit points block the hit; no blood
        // spray is spawned.
        HitHealth((int)Health.StartingValue, this.transform.position, Vector2.zero, true, false);
    }

    public void ChangeAnimatorController(AnimatorOverrideController controller){
        CharacterInput.Animator.runtimeAnimatorController = controller;
    }

    /// <summary>
    /// Only swaps the data reference; health, brain, weapons and animator set by LoadData stay as
    /// they are.
    /// </summary>
    public void ReplaceData(CharacterData data) {
        this.CharacterData = data;
    }

    public void RestoreDefaultAnimatorController(){

        // Expects LoadData to have stored CharacterData with animator controllers and set
        // DefaultAnimatorIndex.
        CharacterInput.Animator.runtimeAnimatorController = CharacterData.animatorControllers[DefaultAnimatorIndex];

        // With no weapon data the gun is holstered so the restored controller does not show a
        // drawn gun.
        if (CharacterInput.WeaponData == null && CharacterInput.GunDrawn) {
            CharacterInput.HolsterGun(null, true);
        }
    }

    public void RegisterKill() {
        
    }

    /// <summary>
    /// Stays true from the start of Restart until just before the scene reload, so a second player
    /// death in that time exits immediately.
    /// </summary>
    bool restarting;
    IEnumerator Restart(){

        if(restarting){
            yield break;
        }

        restarting = true;
               
        float p = 0;
        while(p<1f){
            yield return null;
            // Dividing scaled deltaTime by timeScale yields real time, so p reaches 1 after about
            // three real seconds; timeScale is then 1 - p, e.g. 0.5 at p = 0.5, floored at 0.1
            // from p = 0.9 on.
            p += Time.deltaTime/Time.timeScale/3; //<- Tempo per il rallentamento fino a fermarsi
            Time.timeScale = Mathf.Max(1f-p, 0.1f);  
        }
        // Freezing time here is why the overlay wait below counts unscaled time.
        Time.timeScale = 0;
        
        SingletonMonoBehaviour<GameUI>.instance.root_Overlay.ShowOverlay(UI_Overlay.OverlayType.WipeScreenIn, Color.white, 1.5f);
        // One frame passes so the overlay animator has entered its wipe state before its
        // normalizedTime is read.
        yield return null;

        float elapsed = 0f;
        // With timeScale back at 0 the wait counts unscaled time: it ends when the overlay
        // animation reaches normalizedTime 1 or after 0.35 seconds.
        while (SingletonMonoBehaviour<GameUI>.instance.root_Overlay.animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f && elapsed < 0.35f) {
            elapsed += Time.unscaledDeltaTime;
            yield return null; //Wait for the fade animation to end
        }
        
        // Time scale must be back to 1 before reloading, since the new scene would otherwise start
        // frozen.
        Time.timeScale = 1;
        restarting = false;

        // Reloading the active scene by build index restarts the current level.
        UnityEngine.SceneManagement.SceneManager.LoadScene (UnityEngine.SceneManagement.SceneManager.GetActiveScene ().buildIndex);
    }

    /// <summary>
    /// Compared against the normalized stick vector in HandleBurn_.
    /// </summary>
    const float AXIS_TRESHOLD = 0.5f;
}
