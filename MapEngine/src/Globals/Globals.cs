using UnityEngine;

//!
/*!
	Class containing global values and functions.
*/

namespace Globals {
	//! Class containing global values.
	public static class Globals {
		/// <summary>
		/// Changing this also changes DEFAULT_PIXEL_TO_UNIT only if it happens before Globals is
		/// first used, because the ratio is computed once at type initialization.
		/// </summary>
		public static int DEFAULT_PPU = 64;
		//! Pixel-to-world unit ratio.
		/*! The world in Unity is made up of GameObjects with Sprites, Colliders and such. 
		Sprites can be thought in terms of PPU, but the collider is in world units (or meters, where 1 meter equals one unit in Unity).
		This variable helps with the conversion making use of 64 unities per pixel. This is important
		to maintain sprites and colliders synchronized. */
		public static float DEFAULT_PIXEL_TO_UNIT = (float) 1/ (float) DEFAULT_PPU;

        //! \brief ID of the character the player is controlling.
        //! \details A number that is associated with a character the player switches to. The default is zero.
        public static int currentPlayerInstanceID = 0;


    }

	//! Class containing the tag dictionary.
	public static class TagDictionary {
		/// <summary>
		/// These strings must match the tags defined in the Unity project exactly, including case.
		/// </summary>
		public static string UNTAGGED = "Untagged";
		public static string PLAYER = "Player";
        public static string PLAYER_SIDEKICK = "PlayerSidekick";
        public static string CAR_ENEMY = "EnemyCar";
		public static string ENEMY = "Enemy";
		public static string COVER = "Cover";
        public static string MAPSTATICCOLLIDER = "MapStaticCollider";
        public static string RICOCHETSURFACE = "RicochetSurface";
		public static string WALL = "Wall";
		public static string WALL_INTERIOR = "Wall_Interior";
		public static string CRITTER = "Critter";
		public static string BREAKABLEPROP = "BreakableProp";
		public static string IGNOREDROPPEDFX = "IgnoreDroppedFX";
	}

	//! Class containing the layer dictionary
	public static class LayerDictionary {
		//! \brief Layer of solid objects that can act as collider source
		//!
		public static string SOLID_OBJECTS = "SolidObjects";
		
		//! \brief Layer of solid objects that act as collider sources for character feet
		//! \details Objects in this layer generate collision in the EXTERIOR areas of the game map. Only the feet of the characters
		//! has collider that interacts with this layer. 
		public static string FOOT_COLLIDERS = "FootColliders";

        //! \brief Layer of shadows in the map scene.
        public static string SHADOW_CASTERS = "ShadowCasters";

        //! \brief Layer of light objects in the map sceen.
        public static string LIGHT_SOURCES = "LightSource";

        //! \brief Sprites that use a SpriteMask will be on this layer
        public static string MASKED_SPRITE = "MaskedSprite";

        public static string TEMP_CALCULATION = "TempCalculation";

        /// <summary>
        /// This is a sorting layer name, not a physics layer like the other names here.
        /// </summary>
        public static string SORTING_MAP_OBJECTS = "Map Objects";

    }
		
	/// <summary>
	/// Kind of scene a level loads into: a map (foot) scene or a car chase.
	/// </summary>
	public enum SceneType { FootScene, CarScene }

    public static class AreaTag {
        public static string VERTICAL_SURFACE = "vertical";
        public static string WATER = "water";
    }

}
