/*
 * Arena script that runs the shared foot-scene initialization when its object starts, and whose
 * InitialSetup override yields a single frame with no further setup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Random = UnityEngine.Random;


    public class SceneScript_e1_a6_colonne : ArenaScript
    {
#pragma warning disable 0219, 0414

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
