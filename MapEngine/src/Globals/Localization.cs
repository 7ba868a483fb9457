/*
 * Holds folder-style path prefixes for categories of localized text, reached as static members of
 * LocCategories or through the read-only Categories property.
 */
using UnityEngine;
using Rewired;

namespace Globals
{
	static public class Localization
	{
		#region LocCategories

		public struct LocCategories
		{
			public static string LEVELS = "levels/";
			public static string TUTORIAL = "tutorial/";
			public static string MENU = "menu/";
			public static string GUI = "GUI/";
			public static string CREDITS = "credits/";
			public static string DIALOGUES = "dialogues/";
		}
		
		#endregion
		
		#region Variables.
		
		/// <summary>
		/// The prefixes are static, so this struct value carries no data of its own.
		/// </summary>
		private static LocCategories categories;
		
		public static LocCategories Categories
		{
			get { return categories; }
			private set { categories = value; }
		}

		#endregion
	}
}
