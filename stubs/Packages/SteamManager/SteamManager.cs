// Stand-in for the Steamworks manager component: empty (ServicesManager only removes it).
using UnityEngine;

public class SteamManager : MonoBehaviour { }
