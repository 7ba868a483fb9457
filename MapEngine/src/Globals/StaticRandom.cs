using UnityEngine;

namespace Globals {
	//! This static class helps to avoid repetition on the number picking process while using random.
	/*! This way of dealing with random is better as it assures that different numbers picked by consecutives
	 * calls to RandomNumber() and RandomNewNumber() don't have repeated values,
	 * without having to do extra checkings */
	internal static class StaticRandom  {

		//! Stores the last pick to avoid repeated numbers during consecutive calls on RandomNewNumber().
		/*! It is strictly read-only because set accessor is private. */
		public static int LastPick { get; private set; }

		//! Declares a private instance of random
		private static readonly System.Random random = new System.Random();

		//! Picks a number from min to max.
		/*! The returned number is also stored in LastPick */
		public static int RandomNumber(int min, int max){
			// System.Random.Next excludes max, so the result lies in [min, max).
			LastPick = random.Next(min, max);
			return LastPick;
		}

		//! Picks a number from min to max but also ensures it's different
		/**! from the previous pick (if exists), avoiding consecutive repeated numbers */
		public static int RandomNewNumber(int min, int max){
			int result = LastPick;

			//it's importanto to not put process like "LastPick = pickedResult" in this loop, or the value may be set to LastPick even
			//if it's repeated (as "pickedResult" may be different from "LastPick" in the end of the calculus
            do {
				result = random.Next (min, max);

            } while(result == LastPick && min < max - 1); //the "min < max-1" condition assures that numbers different than LastPick exists

			LastPick = result;

			return LastPick;
		}


	}

}
