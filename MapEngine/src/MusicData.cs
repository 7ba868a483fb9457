/// <summary>
/// A music of MusicPlayer: the FMOD event name (without MUSIC_EVENT_ROOT) and the part it starts at.
/// </summary>
[System.Serializable]
public struct MusicData {
	public string name;
	public int part;
}
