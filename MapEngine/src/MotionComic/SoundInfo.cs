namespace MotionComic
{
	/// <summary>
	/// A sound a comic frame plays, serialised in the comic data.
	/// </summary>
	[System.Serializable]
	public struct SoundInfo
	{
		// FMOD event path
		public string soundName;

		// Seconds after the frame starts
		public float delay;
	}
}
