/*
 * Integer identifiers for the AI factions, with the player at zero and civilians at five.
 */
namespace ArtificialIntelligence.Runtime
{
	public static class AIFactions
	{
		public static int PLAYER = 0;
		public static int ENEMIES_1 = 1;
		public static int ENEMIES_2 = 2;
		public static int ENEMIES_3 = 3;
		public static int POLICE = 4;
		public static int CIVILIAN = 5;
	}
}
