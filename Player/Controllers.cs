// The start: the animator controllers the game's code needs (character, generic, car, vehicle and the small ones), in their plainest working form.
using System.Linq;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// The controllers the start sets on the animators it builds: states, tags, clip lengths, transitions and the
    /// game's state machine behaviours on the states whose code they serve. Each character's override controller
    /// runs the character controller.
    /// </summary>
    public static class Controllers
    {
        static RuntimeAnimatorController character, generic, hitMask, overlay, pickupBanner, scoreMultiplier, tutorialPopup;
        static RuntimeAnimatorController npcProp, rifleFall, shellEffect, hitEffect, fireEffect, critter, convoSide;

        /// <summary>The character: layers Movement, NoWeapon and Weapon (CharacterInput.ANIMATOR_LAYER_*).</summary>
        public static RuntimeAnimatorController Character
        {
            get { return character ?? (character = MakeCharacter()); }
        }

        /// <summary>The generic layout of props, balloons, logos, menu pieces and screens: Idle, Loop1/2, OneShot1/2, PermanentSprite.</summary>
        public static RuntimeAnimatorController Generic
        {
            get { return generic ?? (generic = MakeGeneric()); }
        }

        /// <summary>The hit mask: Hit plays its clip forward, Restore backward, both back to Idle on Finished.</summary>
        public static RuntimeAnimatorController HitMask
        {
            get { return hitMask ?? (hitMask = MakeHitMask()); }
        }

        /// <summary>The overlay (its animator runs on unscaled time): a state per UI_Overlay.OverlayType, and Hidden.</summary>
        public static RuntimeAnimatorController Overlay
        {
            get { return overlay ?? (overlay = MakeOverlay()); }
        }

        /// <summary>Sets the overlay controller on the overlay's animator, which runs on unscaled time (the wipes play while time is stopped).</summary>
        public static Animator SetOverlay(Animator animator)
        {
            animator.runtimeAnimatorController = Overlay;
            animator.updateMode = AnimatorUpdateMode.UnscaledTime;
            return animator;
        }

        /// <summary>A pickup banner: its Animation, then Done.</summary>
        public static RuntimeAnimatorController PickupBanner
        {
            get { return pickupBanner ?? (pickupBanner = Chain("PickupBanner", out _, ("Animation", 1f), ("Done", 1f))); }
        }

        /// <summary>The score multiplier popup: Idle, Show once a multiplier is set, then Finished.</summary>
        public static RuntimeAnimatorController ScoreMultiplier
        {
            get { return scoreMultiplier ?? (scoreMultiplier = MakeScoreMultiplier()); }
        }

        /// <summary>A tutorial popup: Popup and Popout, both played by Tutorial.</summary>
        public static RuntimeAnimatorController TutorialPopup
        {
            get { return tutorialPopup ?? (tutorialPopup = MakeStates("TutorialPopup", out _, "Popup", "Popout")); }
        }

        /// <summary>A scripted NPC prop: Idle, then one of Animation 1-4 as AnimSelector picks, unless told to Wait.</summary>
        public static RuntimeAnimatorController NPCProp
        {
            get { return npcProp ?? (npcProp = MakeNPCProp()); }
        }

        /// <summary>The falling rifle prop: Fall, then Wait.</summary>
        public static RuntimeAnimatorController RifleFall
        {
            get { return rifleFall ?? (rifleFall = Chain("RifleFall", out _, ("Fall", 1f), ("Wait", 1f))); }
        }

        /// <summary>A bullet shell: Selector picks one of four clips, Fadeout, then Destroy returns it to its pool.</summary>
        public static RuntimeAnimatorController ShellEffect
        {
            get { return shellEffect ?? (shellEffect = MakeShellEffect()); }
        }

        /// <summary>A hit or explosion effect: Play, then Destroy returns it to its pool.</summary>
        public static RuntimeAnimatorController HitEffect
        {
            get { return hitEffect ?? (hitEffect = MakeHitEffect()); }
        }

        /// <summary>A small fire: Burn, Fadeout unless DontFade, then Destroy returns it to its pool.</summary>
        public static RuntimeAnimatorController FireEffect
        {
            get { return fireEffect ?? (fireEffect = MakeFireEffect()); }
        }

        /// <summary>A critter: Idle Selector picks an idle animation; Fly and Dead.</summary>
        public static RuntimeAnimatorController Critter
        {
            get { return critter ?? (critter = MakeCritter()); }
        }

        /// <summary>A side of the conversation box: Idle, and Portrait_Enter or Baloon_Enter as played.</summary>
        public static RuntimeAnimatorController ConvoSide
        {
            get { return convoSide ?? (convoSide = MakeConvoSide()); }
        }

        static RuntimeAnimatorController MakeCharacter()
        {
            var c = new RuntimeAnimatorController { name = "Character" };
            c.AddParameter("SpeedMultiplier", AnimatorControllerParameterType.Float, 1f);
            c.AddParameter("ShootingSpeedMultiplier", AnimatorControllerParameterType.Float, 1f);
            // The start's characters roll (FootPrefabs.Data): their controller, set after their data's special move, starts there.
            c.AddParameter("SpecialMoveIndex", AnimatorControllerParameterType.Int, (float)CharacterInput.SpecialAction.Roll);

            AnimatorControllerLayer movement = c.AddLayer("Movement");
            AnimatorState idle = movement.AddState("Idle");
            AnimatorState moving = movement.AddState("Moving", 0.5f);
            AnimatorState ducking = movement.AddState("Ducking", 1f, "Ducking");
            AnimatorState quickVaultCheck = movement.AddState("QuickVaultCheck", 0.1f, "Ducking");
            AnimatorState canVault = movement.AddState("CanVault", 0.3f, "Ducking");
            AnimatorState vaulting = movement.AddState("Vaulting", 0.5f);
            AnimatorState rolling = movement.AddState("Rolling", 0.5f);
            AnimatorState shoulderDash = movement.AddState("ShoulderDash", 0.4f);
            AnimatorState strangled = movement.AddState("Strangled");
            AnimatorState onFire = movement.AddState("OnFire");
            AnimatorState dead = movement.AddState("Dead");
            AnimatorState deadOff = movement.AddState("DeadOff");
            foreach (AnimatorState s in new[] { idle, ducking, quickVaultCheck, vaulting, rolling, shoulderDash, dead })
                s.AddStateMachineBehaviour<CharacterAnimatorBehaviour>();
            deadOff.AddStateMachineBehaviour<DisableAnimator>();
            idle.AddTransition(moving, "CurrentSpeed > 0.1");
            idle.AddTransition(ducking, "DuckingPressed");
            moving.AddTransition(quickVaultCheck, "DuckingPressed", "!SpacebarLock");
            moving.AddTransition(idle, "CurrentSpeed < 0.1");
            ducking.AddTransition(idle, "!DuckingPressed");
            ducking.AddTransition(canVault, "MovingMagnitude > 0.9");
            quickVaultCheck.AddTransition(canVault, "exit");
            canVault.AddTransition(vaulting, "ContinueVaulting");
            canVault.AddTransition(rolling, "exit", "!RollLock", "SpecialMoveIndex = 1");
            canVault.AddTransition(shoulderDash, "exit", "!RollLock", "SpecialMoveIndex = 2");
            canVault.AddTransition(ducking, "exit", "!RollLock", "SpecialMoveIndex = 0");
            canVault.AddTransition(ducking, "MovingMagnitude < 0.9", "!ContinueVaulting", "!RollLock");
            vaulting.AddTransition(idle, "exit");
            foreach (AnimatorState s in new[] { rolling, shoulderDash })
            {
                s.AddTransition(idle, "AbortRoll");
                s.AddTransition(idle, "exit");
            }
            strangled.AddTransition(idle, "!Strangled");
            onFire.AddTransition(dead, "Dead");
            dead.AddTransition(deadOff, "exit", "!KeepAnimatorAlive");
            movement.AddAnyStateTransition(dead, "Dead");
            movement.AddAnyStateTransition(strangled, "Strangled");
            movement.AddAnyStateTransition(onFire, "OnFire");

            // The scripts play this layer's states beside layer 0's; the code reads its Strangled clip (the victim's
            // struggle, timed by SpeedMultiplier) and its melee Shooting (tag GunAction).
            AnimatorControllerLayer noWeapon = c.AddLayer("NoWeapon");
            AnimatorState idle1 = noWeapon.AddState("Idle");
            AnimatorState moving1 = noWeapon.AddState("Moving", 0.5f);
            AnimatorState ducking1 = noWeapon.AddState("Ducking", 1f, "Ducking");
            AnimatorState strangled1 = noWeapon.AddState("Strangled", 3f);
            strangled1.speedParameter = "SpeedMultiplier";
            AnimatorState melee = noWeapon.AddState("Shooting", 0.5f, "GunAction");
            AnimatorState dead1 = noWeapon.AddState("Dead");
            idle1.AddTransition(moving1, "CurrentSpeed > 0.1");
            idle1.AddTransition(ducking1, "DuckingPressed");
            idle1.AddTransition(melee, "Shoot");
            moving1.AddTransition(idle1, "CurrentSpeed < 0.1");
            moving1.AddTransition(melee, "Shoot");
            ducking1.AddTransition(idle1, "!DuckingPressed");
            melee.AddTransition(idle1, "exit");
            strangled1.AddTransition(idle1, "!Strangled");
            foreach (string name in new[] { "Rolling", "Vaulting" })
                noWeapon.AddState(name, 0.5f).AddTransition(idle1, "exit");
            noWeapon.AddAnyStateTransition(dead1, "Dead");
            noWeapon.AddAnyStateTransition(strangled1, "Strangled");

            AnimatorControllerLayer weapon = c.AddLayer("Weapon");
            AnimatorState holstered = weapon.AddState("Gun Holstered");
            AnimatorState ready = weapon.AddState("Gun Ready");
            AnimatorState readyCrouch = weapon.AddState("Gun Ready Crouch");
            AnimatorState drawing = weapon.AddState("Drawing Gun", 0.3f, "GunDrawingAction");
            AnimatorState holstering = weapon.AddState("Holstering", 0.3f, "GunDrawingAction");
            // The code scales the fire clip (named T_Fire) to one clip a shot at the weapon's fire rate.
            AnimatorState shooting = weapon.AddState("Shooting", 0.3f, "GunAction", "T_Fire");
            shooting.speedParameter = "ShootingSpeedMultiplier";
            AnimatorState throwing = weapon.AddState("Throwing", 0.5f, "GunAction");
            AnimatorState noAmmo = weapon.AddState("No Ammo", 0.3f, "GunAction");
            AnimatorState reloading = weapon.AddState("Reloading", 1f, "GunAction");
            AnimatorState reloadingCrouch = weapon.AddState("Reloading Crouch", 1f, "GunAction_Crouch");
            AnimatorState pushing = weapon.AddState("Pushing", 0.4f, "GunAction");
            AnimatorState pushingNoGun = weapon.AddState("Pushing_NoGun", 0.4f, "GunAction");
            foreach (AnimatorState s in new[] { reloading, reloadingCrouch, pushing, pushingNoGun })
                s.AddStateMachineBehaviour<CharacterAnimatorBehaviour>();
            holstered.AddTransition(drawing, "DrawGun");
            holstered.AddTransition(ready, "DrawGunSkipAnimation");
            holstered.AddTransition(pushingNoGun, "Push");
            drawing.AddTransition(holstered, "DrawGunSkipAnimation");
            drawing.AddTransition(ready, "exit");
            holstering.AddTransition(holstered, "exit");
            foreach (AnimatorState s in new[] { ready, readyCrouch })
            {
                s.AddTransition(shooting, "Shoot", "AmmoCount > 0");
                s.AddTransition(noAmmo, "Shoot", "AmmoCount < 1");
                s.AddTransition(s == ready ? reloading : reloadingCrouch, "Reload");
                s.AddTransition(throwing, "Throw");
                s.AddTransition(pushing, "Push");
                s.AddTransition(holstered, "DrawGunSkipAnimation");
            }
            ready.AddTransition(holstering, "DrawGun");
            ready.AddTransition(readyCrouch, "DuckingPressed");
            readyCrouch.AddTransition(ready, "!DuckingPressed");
            foreach (AnimatorState s in new[] { shooting, noAmmo, throwing, pushing })
                s.AddTransition(ready, "exit");
            pushingNoGun.AddTransition(holstered, "exit");
            reloading.AddTransition(reloadingCrouch, "DuckingPressed");
            reloading.AddTransition(ready, "exit");
            reloadingCrouch.AddTransition(reloading, "!DuckingPressed");
            reloadingCrouch.AddTransition(readyCrouch, "exit");
            return c;
        }

        static RuntimeAnimatorController MakeGeneric()
        {
            var c = new RuntimeAnimatorController { name = "Generic" };
            c.AddParameter("LoopSelector", AnimatorControllerParameterType.Int);
            c.AddParameter("OneShotTrigger1", AnimatorControllerParameterType.Trigger);
            c.AddParameter("OneShotTrigger2", AnimatorControllerParameterType.Trigger);
            c.AddParameter("PermanentOneShot", AnimatorControllerParameterType.Bool);
            c.AddParameter("SpeedMultiplier", AnimatorControllerParameterType.Float, 1f);
            c.AddParameter("CycleOffset", AnimatorControllerParameterType.Float);
            AnimatorControllerLayer layer = c.AddLayer("Base");
            AnimatorState idle = layer.AddState("Idle", 0.5f);
            AnimatorState loop1 = layer.AddState("Loop1");
            AnimatorState loop2 = layer.AddState("Loop2");
            AnimatorState oneShot1 = layer.AddState("OneShot1", 0.5f);
            AnimatorState oneShot2 = layer.AddState("OneShot2", 0.5f);
            AnimatorState permanent = layer.AddState("PermanentSprite", 0.25f);
            foreach (AnimatorState s in layer.states) s.speedParameter = "SpeedMultiplier";
            loop1.cycleOffsetParameter = loop2.cycleOffsetParameter = "CycleOffset";
            foreach (AnimatorState s in new[] { idle, loop1, loop2 })
            {
                s.AddTransition(oneShot1, "OneShotTrigger1");
                s.AddTransition(oneShot2, "OneShotTrigger2");
            }
            idle.AddTransition(loop1, "LoopSelector = 1");
            idle.AddTransition(loop2, "LoopSelector = 2");
            loop1.AddTransition(idle, "LoopSelector != 1");
            loop2.AddTransition(idle, "LoopSelector != 2");
            foreach (AnimatorState s in new[] { oneShot1, oneShot2 })
            {
                s.AddTransition(permanent, "exit", "PermanentOneShot");
                s.AddTransition(idle, "exit", "!PermanentOneShot");
            }
            permanent.AddTransition(idle, "!PermanentOneShot");
            return c;
        }

        static RuntimeAnimatorController MakeHitMask()
        {
            var c = new RuntimeAnimatorController { name = "HitMask" };
            AnimatorControllerLayer layer = c.AddLayer("Base");
            AnimatorState idle = layer.AddState("Idle");
            AnimatorState hit = layer.AddState("Hit", 1f, null, "HitMask");
            AnimatorState restore = layer.AddState("Restore", 1f, null, "HitMask");
            // Backwards, its time runs down from where it starts, and HitMaskAnimatorBehaviour finishes it once the time
            // is at least 1 - AnimationTarget: from one cycle past the clip's end, its first update does.
            restore.speed = -1f;
            restore.cycleOffset = 2f;
            foreach (AnimatorState s in new[] { hit, restore })
            {
                s.AddStateMachineBehaviour<HitMaskAnimatorBehaviour>();
                s.AddTransition(idle, "Finished");
            }
            idle.AddTransition(hit, "Hit");
            idle.AddTransition(restore, "Restore");
            return c;
        }

        static RuntimeAnimatorController MakeOverlay()
        {
            var c = new RuntimeAnimatorController { name = "Overlay" };
            c.AddParameter("OverlayIndex", AnimatorControllerParameterType.Int, -1f);
            c.AddParameter("OverlaySpeed", AnimatorControllerParameterType.Float, 1f);
            AnimatorControllerLayer layer = c.AddLayer("Base");
            AnimatorState hidden = layer.AddState("Hidden", 0.5f);
            // A state per OverlayType, indexed as the overlay sets OverlayIndex; -1 hides it.
            AnimatorState[] shown = System.Enum.GetNames(typeof(UI_Overlay.OverlayType)).Select(type => layer.AddState(type, 0.5f)).ToArray();
            foreach (AnimatorState s in layer.states) s.speedParameter = "OverlaySpeed";
            // Its clip switches the loading screen on, which UI_Overlay waits for.
            shown[(int)UI_Overlay.OverlayType.LoadingScreen].motion.activeChildren = new[] { "LoadingScreen" };
            for (int i = 0; i <= (int)UI_Overlay.OverlayType.WipeScreenIn; i++) layer.AddAnyStateTransition(shown[i], "OverlayIndex = " + i);
            shown[(int)UI_Overlay.OverlayType.WipeScreenIn].AddTransition(shown[(int)UI_Overlay.OverlayType.WipeScreenOut], "Wipeout");
            layer.AddAnyStateTransition(hidden, "OverlayIndex = -1");
            return c;
        }

        static RuntimeAnimatorController MakeScoreMultiplier()
        {
            var c = new RuntimeAnimatorController { name = "ScoreMultiplier" };
            AnimatorControllerLayer layer = c.AddLayer("Base");
            AnimatorState idle = layer.AddState("Idle");
            AnimatorState show = layer.AddState("Show");
            show.AddStateMachineBehaviour<ScoreMultiplierBehaviour>();
            idle.AddTransition(show, "MultiplierValue > 0");
            show.AddTransition(layer.AddState("Finished"), "exit");
            return c;
        }

        static RuntimeAnimatorController MakeNPCProp()
        {
            var c = new RuntimeAnimatorController { name = "NPCProp" };
            AnimatorControllerLayer layer = c.AddLayer("Base");
            AnimatorState idle = layer.AddState("Idle");
            idle.AddStateMachineBehaviour<NPCPropAnimatorBehaviour>();
            for (int k = 1; k <= 4; k++)
            {
                AnimatorState animation = layer.AddState("Animation " + k);
                idle.AddTransition(animation, "AnimSelector = " + k, "!Wait");
                animation.AddTransition(idle, "exit");
            }
            return c;
        }

        static RuntimeAnimatorController MakeShellEffect()
        {
            var c = new RuntimeAnimatorController { name = "ShellEffect" };
            AnimatorControllerLayer layer = c.AddLayer("Base");
            AnimatorState selector = layer.AddState("Selector", 0.1f);
            AnimatorState fadeout = layer.AddState("Fadeout", 0.5f);
            AnimatorState destroy = layer.AddState("Destroy", 0.1f);
            for (int k = 0; k < 4; k++)
            {
                AnimatorState clip = layer.AddState("Clip" + k, 0.5f);
                selector.AddTransition(clip, "AnimSelector = " + k);
                clip.AddTransition(fadeout, "exit");
            }
            fadeout.AddTransition(destroy, "exit");
            selector.AddStateMachineBehaviour<FXBehaviour_BulletClip>();
            destroy.AddStateMachineBehaviour<FXBehaviour_BulletClip>();
            return c;
        }

        static RuntimeAnimatorController MakeHitEffect()
        {
            RuntimeAnimatorController c = Chain("HitEffect", out AnimatorControllerLayer layer, ("Play", 0.3f), ("Destroy", 0.1f));
            layer.states[1].AddStateMachineBehaviour<FXBehaviour_Explosion>();
            return c;
        }

        static RuntimeAnimatorController MakeFireEffect()
        {
            var c = new RuntimeAnimatorController { name = "FireEffect" };
            AnimatorControllerLayer layer = c.AddLayer("Base");
            AnimatorState burn = layer.AddState("Burn", 2f);
            AnimatorState fadeout = layer.AddState("Fadeout", 0.5f);
            AnimatorState destroy = layer.AddState("Destroy", 0.1f);
            destroy.AddStateMachineBehaviour<FXBehaviour_Explosion>();
            burn.AddTransition(fadeout, "exit", "!DontFade");
            fadeout.AddTransition(destroy, "exit");
            return c;
        }

        static RuntimeAnimatorController MakeCritter()
        {
            var c = new RuntimeAnimatorController { name = "Critter" };
            // CritterAnimatorBehaviour picks an idle animation below this count; nothing sets it.
            c.AddParameter("IdleAnimationCount", AnimatorControllerParameterType.Int, 2f);
            AnimatorControllerLayer layer = c.AddLayer("Base");
            AnimatorState selector = layer.AddState("Idle Selector", 0.1f);
            selector.AddStateMachineBehaviour<CritterAnimatorBehaviour>();
            for (int k = 1; k <= 2; k++)
            {
                AnimatorState idle = layer.AddState("Idle Animation " + k);
                selector.AddTransition(idle, "IdleSelector = " + (k - 1));
                idle.AddTransition(selector, "exit");
            }
            layer.AddAnyStateTransition(layer.AddState("Dead"), "Dead");
            layer.AddAnyStateTransition(layer.AddState("Fly"), "Fly", "!Dead");
            return c;
        }

        static RuntimeAnimatorController MakeConvoSide()
        {
            RuntimeAnimatorController c = MakeStates("ConvoSide", out AnimatorControllerLayer layer, "Idle", "Portrait_Enter", "Baloon_Enter");
            foreach (AnimatorState s in layer.states.Skip(1)) s.AddTransition(layer.defaultState, "exit");
            return c;
        }

        /// <summary>A one-layer controller of the states named (clips of half a second), with no transitions; gives its layer.</summary>
        static RuntimeAnimatorController MakeStates(string name, out AnimatorControllerLayer layer, params string[] states)
        {
            var c = new RuntimeAnimatorController { name = name };
            layer = c.AddLayer("Base");
            foreach (string state in states) layer.AddState(state, 0.5f);
            return c;
        }

        /// <summary>A one-layer controller whose states follow each other as each clip ends (the last one stays); gives its layer.</summary>
        static RuntimeAnimatorController Chain(string name, out AnimatorControllerLayer layer, params (string state, float length)[] states)
        {
            var c = new RuntimeAnimatorController { name = name };
            layer = c.AddLayer("Base");
            AnimatorState previous = null;
            foreach (var (state, length) in states)
            {
                AnimatorState next = layer.AddState(state, length);
                previous?.AddTransition(next, "exit");
                previous = next;
            }
            return c;
        }

        static RuntimeAnimatorController car, vehicleDoorTrigger, vehicleDoorBool;

        /// <summary>The chase car: layers Body, Driver, Wheels and Parts (AnimatorHashes.CarAnimator.Layers); the tram-window shooters use its driver layer.</summary>
        public static RuntimeAnimatorController Car
        {
            get { return car ?? (car = MakeCar()); }
        }

        /// <summary>A vehicle whose front door opens on the trigger OpenDoor_Front (the tram).</summary>
        public static RuntimeAnimatorController VehicleDoorTrigger
        {
            get { return vehicleDoorTrigger ?? (vehicleDoorTrigger = MakeVehicle(true)); }
        }

        /// <summary>A vehicle whose front door opens while the bool OpenDoor_Front is set (the wagons, the van).</summary>
        public static RuntimeAnimatorController VehicleDoorBool
        {
            get { return vehicleDoorBool ?? (vehicleDoorBool = MakeVehicle(false)); }
        }

        static RuntimeAnimatorController MakeCar()
        {
            var c = new RuntimeAnimatorController { name = "Car" };
            // The crosshair module sets it to 1 / fireRate (seconds a shot): one shooting loop a shot.
            c.AddParameter("ShootSpeedMultiplier", AnimatorControllerParameterType.Float, 1f);
            c.AddLayer("Body").AddState("Cruising");

            AnimatorControllerLayer driver = c.AddLayer("Driver");
            AnimatorState idle = driver.AddState("Idle", 1f, "Idle");
            AnimatorState prepare = driver.AddState("PrepareShooting", 0.2f);
            AnimatorState loop = driver.AddState("ShootLoop", 1f);
            loop.speedParameter = "ShootSpeedMultiplier";
            AnimatorState back = driver.AddState("ReturnFromShooting", 0.2f);
            prepare.AddTransition(loop, "StartShooting");
            prepare.AddTransition(idle, "AbortShooting");
            loop.AddTransition(back, "StopShooting");
            back.AddTransition(idle, "exit");
            // Played by the code: the reload, the gun raised (Up) and Special1 end back in Idle; Dead stays.
            foreach (string name in new[] { "Reload", "Up", "Special1" })
                driver.AddState(name, 0.5f).AddTransition(idle, "exit");
            driver.AddState("Dead");

            c.AddLayer("Wheels").AddState("Rolling");

            AnimatorControllerLayer parts = c.AddLayer("Parts");
            AnimatorState closed = parts.AddState("Door1_closed");
            AnimatorState opened = parts.AddState("Door1_opened");
            parts.AddState("OpenDoor1", 0.5f).AddTransition(opened, "exit");
            parts.AddState("CloseDoor1", 0.5f).AddTransition(closed, "exit");
            return c;
        }

        /// <summary>A vehicle: its base layer and the FrontDoor layer (AnimatorHashes.VehicleAnimator.Layers.FrontDoor), Closed and Open.</summary>
        static RuntimeAnimatorController MakeVehicle(bool trigger)
        {
            var c = new RuntimeAnimatorController { name = trigger ? "Tram" : "Vehicle" };
            c.AddParameter("OpenDoor_Front", trigger ? AnimatorControllerParameterType.Trigger : AnimatorControllerParameterType.Bool);
            c.AddLayer("Base").AddState("Cruising");
            AnimatorControllerLayer door = c.AddLayer("FrontDoor");
            AnimatorState closed = door.AddState("Closed");
            AnimatorState open = door.AddState("Open");
            closed.AddTransition(open, "OpenDoor_Front");
            if (!trigger) open.AddTransition(closed, "!OpenDoor_Front");
            return c;
        }
    }
}
