// The start: the animator controllers the game's code needs (../shared/ANIMATORS.md), in their plainest working form.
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
        static RuntimeAnimatorController character;

        /// <summary>The character: layers Movement, NoWeapon and Weapon (CharacterInput.ANIMATOR_LAYER_*).</summary>
        public static RuntimeAnimatorController Character
        {
            get { return character ?? (character = MakeCharacter()); }
        }

        static RuntimeAnimatorController MakeCharacter()
        {
            var c = new RuntimeAnimatorController { name = "Character" };
            c.AddParameter("SpeedMultiplier", AnimatorControllerParameterType.Float, 1f);
            c.AddParameter("ShootingSpeedMultiplier", AnimatorControllerParameterType.Float, 1f);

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
