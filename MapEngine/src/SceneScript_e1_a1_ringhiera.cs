/*
 * Arena scene script that, when its object starts, runs the shared arena initialization as a foot
 * scene and adds no setup of its own; the molotov and revolver fields are inspector references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Random = UnityEngine.Random;


    public class SceneScript_e1_a1_ringhiera : ArenaScript
    {
#pragma warning disable 0219, 0414

		public PickablePowerup_Throwable powerup_Molotov;
        public PickablePowerup_Weapon powerup_Revolver;

#pragma warning restore 0219, 0414

        // Use this for initialization
        IEnumerator Start()
        {
            // Set camera limits
            yield return base.Initialize(Globals.SceneType.FootScene);
        }

        protected override IEnumerator InitialSetup()
        {
            yield return null;
        }
    }
