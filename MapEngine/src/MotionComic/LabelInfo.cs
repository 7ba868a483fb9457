using UnityEngine;

namespace MotionComic
{
	/// <summary>
	/// One text label of a comic frame, serialised in the comic data. Balloons are placed at the
	/// bone named boneID plus offset, captions at offset from the frame; RPGConvo labels go to the
	/// conversation box instead.
	/// </summary>
	[System.Serializable]
	public struct LabelInfo
	{
		public MotionComicData.LabelType labelType;

		// Localisation term of the text
		public string localizedStringID;

		// Skeleton bone a balloon is attached to
		public string boneID;
		public Vector2 offset;
		public Color color;

		// Font used instead of the default one of the label type, when set
		public Font overrideFont;

		/// <summary>
		/// Seconds before the label appears; a balloon without delay takes the time of its bone's
		/// last key.
		/// </summary>
		public float delay;

		// Shown at once, without delay and fade
		public bool immediate;

		// Seconds after which the label is cleared; zero keeps it on screen
		public float timedDisappear;

		#region RPG conversation
		public bool rpgConvo_leftPosition;
		public string rpgConvo_portraitID;
		#endregion
	}
}
