/*
 * Central table of integer keys for each animator the game drives. State, parameter and tag names
 * are hashed with Animator.StringToHash once, when each nested struct's static fields initialise,
 * while layer entries hold plain indices. Callers compare these with
 * AnimatorStateInfo.shortNameHash or pass them to SetBool, SetInteger and similar calls instead of
 * strings. Each string must match the Animator Controller name exactly, spaces and case included,
 * or it produces a different hash and comparisons silently fail. The nested structs hold only
 * static fields and serve as grouping.
 */
using UnityEngine;

namespace Globals
{
    public static class AnimatorHashes
    {
        /// <summary>
        /// Keys for the character controller; CharacterAnimatorBehaviour matches its States against
        /// shortNameHash and sets its Parameters.
        /// </summary>
        public struct CharacterAnimator
        {
            /// <summary>
            /// Layer indices, not hashes: the same values as CharacterInput.ANIMATOR_LAYER_*.
            /// </summary>
            public struct Layers
            {
                /// <summary>
                /// Read from CharacterInput once, when this struct's statics initialise.
                /// </summary>
                public static int Movement = CharacterInput.ANIMATOR_LAYER_MOVEMENT;
                public static int NoWeapon = CharacterInput.ANIMATOR_LAYER_NOWEAPON;
                public static int Weapon   = CharacterInput.ANIMATOR_LAYER_WEAPON;
            }

            public struct States
            {
                /// <summary>
                /// These are compared with shortNameHash, so each is the bare state name without
                /// any layer or sub-state-machine prefix.
                /// </summary>
                public static int Idle         = Animator.StringToHash("Idle");
                public static int Moving       = Animator.StringToHash("Moving");
                public static int Rolling      = Animator.StringToHash("Rolling");
                public static int ShoulderDash = Animator.StringToHash("ShoulderDash");
                public static int Ducking      = Animator.StringToHash("Ducking");
                /// <summary>
                /// Several names contain spaces, such as Gun Ready, Reloading Crouch and Dead
                /// (Burned), and are hashed exactly as written.
                /// </summary>
                public static int GunReady      = Animator.StringToHash("Gun Ready");
                public static int GunReady_Crouch = Animator.StringToHash("Gun Ready Crouch");
                public static int GunHolstered  = Animator.StringToHash("Gun Holstered");
                public static int Shooting      = Animator.StringToHash("Shooting");
                public static int Throwing      = Animator.StringToHash("Throwing");
                public static int Pushing       = Animator.StringToHash("Pushing");
				public static int Pushing_NoGun = Animator.StringToHash("Pushing_NoGun");
                public static int Reloading     = Animator.StringToHash("Reloading");
                /// <summary>
                /// Reloading_Crouch is checked alongside Reloading on layer-2 exits so that a move
                /// from one into the other can be told apart.
                /// </summary>
                public static int Reloading_Crouch = Animator.StringToHash("Reloading Crouch");
                public static int NoAmmo        = Animator.StringToHash("No Ammo");
                public static int DrawingGun    = Animator.StringToHash("Drawing Gun");
                public static int Vaulting      = Animator.StringToHash("Vaulting");
                public static int CanVault      = Animator.StringToHash("CanVault");
                public static int Strangled     = Animator.StringToHash("Strangled");
                public static int OnFire        = Animator.StringToHash("OnFire");
                /// <summary>
                /// Dead, Strangled and OnFire share their strings with the same-named Parameters,
                /// so the hashes are equal. That causes no clash, because states and parameters are
                /// looked up through different Animator calls.
                /// </summary>
                public static int Dead          = Animator.StringToHash("Dead");
                public static int Dead_Burned   = Animator.StringToHash("Dead (Burned)");
                /// <summary>
                /// QuickVaultCheck is handled like Ducking for collider and cover, but also sets
                /// SpacebarLock.
                /// </summary>
                public static int QuickVaultCheck = Animator.StringToHash("QuickVaultCheck");
            }

            /// <summary>
            /// Passed to SetBool, SetInteger, ResetTrigger and the like; each parameter's type is
            /// decided by the controller, not here.
            /// </summary>
            public struct Parameters
            {
                public static int MovingMagnitude    = Animator.StringToHash("MovingMagnitude");
                public static int CurrentSpeed       = Animator.StringToHash("CurrentSpeed");
                /// <summary>
                /// Field names and hashed strings differ in places: DuckingButtonPressed hashes
                /// DuckingPressed, DrawGunImmediately hashes DrawGunSkipAnimation and ContinueVault
                /// hashes ContinueVaulting. Search the controller for the string, not the field
                /// name.
                /// </summary>
                public static int DuckingButtonPressed = Animator.StringToHash("DuckingPressed");
                public static int DrawGun            = Animator.StringToHash("DrawGun");
                public static int DrawGunImmediately =  Animator.StringToHash("DrawGunSkipAnimation");
                public static int Shoot              = Animator.StringToHash("Shoot");
                public static int AmmoCount          = Animator.StringToHash("AmmoCount");
                public static int ThrowableCount    = Animator.StringToHash("ThrowableCount");
                public static int ReloadLock         = Animator.StringToHash("ReloadLock");
                public static int Reload         = Animator.StringToHash("Reload");
                public static int AbortRoll          = Animator.StringToHash("AbortRoll");
                public static int ContinueVault      = Animator.StringToHash("ContinueVaulting");
                public static int CurrentAxis_X      = Animator.StringToHash("CurrentAxis_X");
                public static int CurrentAxis_Y      = Animator.StringToHash("CurrentAxis_Y");
                public static int IdleAxis_X         = Animator.StringToHash("IdleAxis_X");
                public static int IdleAxis_Y         = Animator.StringToHash("IdleAxis_Y");
                public static int LookingAxis_X      = Animator.StringToHash("LookingAxis_X");
                public static int LookingAxis_Y      = Animator.StringToHash("LookingAxis_Y");
                public static int SpeedMultiplier    = Animator.StringToHash("SpeedMultiplier");
                public static int Dead               = Animator.StringToHash("Dead");
                public static int SpecialMoveIndex   = Animator.StringToHash("SpecialMoveIndex");
                /// <summary>
                /// SpacebarLock, RollLock and Ducked are set by CharacterAnimatorBehaviour on state
                /// entry; Ducked is also cleared on Idle entry and Rolling exit.
                /// </summary>
                public static int SpacebarLock       = Animator.StringToHash("SpacebarLock");
                public static int ShootingSpeedMultiplier    = Animator.StringToHash("ShootingSpeedMultiplier");
                public static int Strangled          = Animator.StringToHash("Strangled");
                public static int OnFire             = Animator.StringToHash("OnFire");
                public static int Throw              = Animator.StringToHash("Throw");
                public static int Push               = Animator.StringToHash("Push");
                public static int Pushed               = Animator.StringToHash("Pushed");
                public static int RollLock              = Animator.StringToHash("RollLock");
                public static int Ducked              = Animator.StringToHash("Ducked");
                public static int KeepAnimatorAlive = Animator.StringToHash("KeepAnimatorAlive");
                public static int StrangledColorIndex = Animator.StringToHash("StrangledColorIndex");
            }

            /// <summary>
            /// Tag hashes, for comparing a state's tag rather than its name; Tags.Ducking and
            /// States.Ducking hash the same string and so are equal.
            /// </summary>
            public struct Tags
            {
                public static int GunDrawn = Animator.StringToHash("GunDrawn");
                public static int GunAction = Animator.StringToHash("GunAction");
                public static int GunAction_Crouch = Animator.StringToHash("GunAction_Crouch");
                public static int GunDrawingAction = Animator.StringToHash("GunDrawingAction");
                public static int Ducking = Animator.StringToHash("Ducking");
            }
        }

        /// <summary>
        /// Keys for the vehicle controller; its door states hash the bare strings Open and Closed.
        /// </summary>
        public struct VehicleAnimator
        {
            public struct Layers
            {
                /// <summary>
                /// A layer index, not a hash: FrontDoor names layer 1.
                /// </summary>
                public static int FrontDoor = 1;
            }

            public struct States
            {
                public static int Sleep        = Animator.StringToHash("Sleep");
                public static int Ignition     = Animator.StringToHash("Ignition");
                public static int Cruising     = Animator.StringToHash("Cruising");
                public static int Door_Open    = Animator.StringToHash("Open");
                public static int Door_Closed  = Animator.StringToHash("Closed");
            }

            public struct Parameters
            {
                public static int MovingMagnitude   = Animator.StringToHash("MovingMagnitude");
                public static int CurrentSpeed      = Animator.StringToHash("CurrentSpeed");
                public static int CurrentAxis_X     = Animator.StringToHash("CurrentAxis_X");
                public static int CurrentAxis_Y     = Animator.StringToHash("CurrentAxis_Y");
                public static int IdleAxis_X        = Animator.StringToHash("IdleAxis_X");
                public static int IdleAxis_Y        = Animator.StringToHash("IdleAxis_Y");
                public static int OpenDoor_Front    = Animator.StringToHash("OpenDoor_Front");
                /// <summary>
                /// ShootingSpeed hashes ShootSpeedMultiplier, a different string from the
                /// character's ShootingSpeedMultiplier, so the two values differ.
                /// </summary>
                public static int ShootingSpeed     = Animator.StringToHash("ShootSpeedMultiplier");

            }
        }

        /// <summary>
        /// Keys for the car controller; several field names differ from their strings, such as
        /// Shoot for PrepareShooting, Acceleration for AccelerationForce and Speed for
        /// CruisingSpeed.
        /// </summary>
        public struct CarAnimator
        {
            public struct States
            {
                public static int OpenDoor1         = Animator.StringToHash("OpenDoor1");
                public static int Door1_Opened      = Animator.StringToHash("Door1_opened");
                public static int CloseDoor1        = Animator.StringToHash("CloseDoor1");
                public static int Shoot             = Animator.StringToHash("PrepareShooting");
                public static int ShootLoop         = Animator.StringToHash("ShootLoop");
                public static int ReturnFromShoot   = Animator.StringToHash("ReturnFromShooting");
                /// <summary>
                /// Driver states hash plain Idle, Dead and Reload, equal to the same strings
                /// elsewhere, including CarAnimator.Tags.Idle. A match therefore only means
                /// something against the animator that owns the state.
                /// </summary>
                public static int Driver_Idle       = Animator.StringToHash("Idle");
                public static int Driver_Dead       = Animator.StringToHash("Dead");
                public static int Driver_Reload     = Animator.StringToHash("Reload");
                public static int Driver_Special1   = Animator.StringToHash("Special1");
            }

            public struct Parameters
            {
                public static int Acceleration      = Animator.StringToHash("AccelerationForce");
                public static int InputAxis_X       = Animator.StringToHash("InputAxis_X");
                public static int InputAxis_Y       = Animator.StringToHash("InputAxis_Y");
                public static int Speed             = Animator.StringToHash("CruisingSpeed");
                public static int StopShooting      = Animator.StringToHash("StopShooting");
                public static int StartShooting     = Animator.StringToHash("StartShooting");
                public static int AbortShooting     = Animator.StringToHash("AbortShooting");
                public static int ShootingAngle     = Animator.StringToHash("ShootingAngle");
                public static int OneShotShootingLoop = Animator.StringToHash("OneShotShootLoop");
                public static int SteerFactor       = Animator.StringToHash("SteerFactor");
            }

            public struct Tags
            {
                public static int Idle      = Animator.StringToHash("Idle");
            }

            public struct Layers {
                /// <summary>
                /// Plain layer indices: layer 0 stays the base layer, with Driver, Wheels and Parts
                /// on 1 to 3.
                /// </summary>
                public static int Driver            = 1;
                public static int Wheels            = 2;
                public static int Parts             = 3;

            }
        }

        /// <summary>
        /// Keys for a reusable controller with an idle, two loop, two one-shot and a permanent
        /// sprite state.
        /// </summary>
        public struct GenericAnimator
        {
            public struct States
            {
                public static int Idle = Animator.StringToHash("Idle");
                public static int Loop1 = Animator.StringToHash("Loop1");
                public static int Loop2 = Animator.StringToHash("Loop2");
                public static int OneShot1 = Animator.StringToHash("OneShot1");
                public static int OneShot2 = Animator.StringToHash("OneShot2");
                public static int PermanentSprite = Animator.StringToHash("PermanentSprite");
            }

            public struct Parameters
            {
                public static int LoopSelector = Animator.StringToHash("LoopSelector");
                public static int OneShotTrigger1 = Animator.StringToHash("OneShotTrigger1");
                public static int OneShotTrigger2 = Animator.StringToHash("OneShotTrigger2");
                public static int PermanentOneShot = Animator.StringToHash("PermanentOneShot");

                public static int CycleOffset = Animator.StringToHash("CycleOffset");
                public static int SpeedMultiplier = Animator.StringToHash("SpeedMultiplier");
            }
        }

        /// <summary>
        /// Keys for conversation portrait and balloon animations; BalloonEnter hashes the string
        /// Baloon_Enter, which is the name the controller must use.
        /// </summary>
        public struct RPGConvo
        {
            public struct States
            {
                public static int Idle = Animator.StringToHash("Idle");
                public static int PortraitEnter = Animator.StringToHash("Portrait_Enter");
                public static int BalloonEnter = Animator.StringToHash("Baloon_Enter");
            }

            public struct Parameters
            {
                public static int Enter = Animator.StringToHash("Enter");
            }
        }

        /// <summary>
        /// Effect keys; entering Bullet_Clip.States.Destroy is what makes FXBehaviour_Explosion
        /// call DestroyPooled.
        /// </summary>
        public struct FX
        {
            public struct Bullet_Clip
            {
                public struct States
                {
                    public static int Selector = Animator.StringToHash("Selector");
                    public static int Fadeout = Animator.StringToHash("Fadeout");
                    public static int Destroy = Animator.StringToHash("Destroy");
                }

                public struct Parameters
                {
                    public static int AnimSelector = Animator.StringToHash("AnimSelector");
                }
            }
        }

        /// <summary>
        /// The state hash uses Idle Selector with a space and the parameter uses IdleSelector
        /// without one, so the two differ, and CritterAnimatorBehaviour needs both.
        /// </summary>
        public struct CritterAnimator
        {
            public struct States
            {
                public static int IdleSelector = Animator.StringToHash("Idle Selector");
                public static int Idle1 = Animator.StringToHash("Idle Animation 1");
                public static int Idle2 = Animator.StringToHash("Idle Animation 2");
                public static int Idle3 = Animator.StringToHash("Idle Animation 3");
            }

            public struct Parameters
            {
                public static int MovingMagnitude   = Animator.StringToHash("MovingMagnitude");
                public static int IdleSelector      = Animator.StringToHash("IdleSelector");
                /// <summary>
                /// IdleCount hashes IdleAnimationCount, the exclusive upper bound for the random
                /// idle index.
                /// </summary>
                public static int IdleCount         = Animator.StringToHash("IdleAnimationCount");
                public static int CurrentAxis_X     = Animator.StringToHash("CurrentAxis_X");
                public static int CurrentAxis_Y = Animator.StringToHash("CurrentAxis_Y");
                public static int IdleAxis_X    = Animator.StringToHash("IdleAxis_X");
                public static int IdleAxis_Y    = Animator.StringToHash("IdleAxis_Y");
            }
        }

        /// <summary>
        /// ShowWarningIcon hashes the shorter string ShowWarnIcon.
        /// </summary>
        public struct ScopeAnimator
        {
            public struct Parameters
            {
                public static int ShowWarningIcon = Animator.StringToHash("ShowWarnIcon");
            }
        }
    }
}
