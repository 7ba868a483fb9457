/*
 * Counts hits that arrive close together and unlocks the SENTENZA achievement at six; the combo
 * state is static and shared by every caller.
 */
using UnityEngine;

namespace StatsAndAchievements {
    public static class StatsHelper {
        #region sentenza
        private const float MAX_SENTENZA_DELAY = 3f; // How long can be between two hits for them to count as a continuous combo
        private static int sentenzaCombo = 0;
        private static float sentenzaHitTimestamp = 0; // Last hit timestamp
        #endregion

        private static float multipleHitTimestamp = 0;

        public static void RegisterSentenzaComboHit(float timestamp) {
            // Example: hits at 10, 12, 14, 16, 18 and 20 are each within 3 s of the last, so the
            // sixth unlocks the achievement and the count restarts at 0. A gap over 3 s starts a
            // new combo at 1, and repeating the last timestamp adds nothing.
            if (timestamp - sentenzaHitTimestamp <= MAX_SENTENZA_DELAY || sentenzaCombo == 0) {
                if (timestamp != sentenzaHitTimestamp) {
                    sentenzaCombo++;
                }

                if (sentenzaCombo >= 6) {
                    StatsManager.SetAchievementStatus(AchievementDictionary.IDs.SENTENZA, true, null);
                    sentenzaCombo = 0;
                }
            } else {
                sentenzaCombo = 1;
            }

            sentenzaHitTimestamp = timestamp;
        }

        public static void ResetSentenzaCombo() {
            sentenzaCombo = 0;
        }
    }
}
