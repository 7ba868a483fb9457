// Stand-in for the Galaxy SDK (Galaxy.Api), an online sign-in service: a local user, per-run stats and leaderboards, files in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Galaxy.Api
{
    /// <summary>
    /// The SDK's entry point. The interfaces are null until Init. Sign-in and the results of requests arrive
    /// on the next ProcessData call (results go to the listeners registered for them), as the SDK delivers them.
    /// </summary>
    public static class GalaxyInstance
    {
        static readonly IListenerRegistrar registrar = new IListenerRegistrar();
        static readonly List<Action> pending = new List<Action>();
        static readonly IUser user = new IUser();
        static readonly IStats stats = new IStats();
        static readonly IStorage storage = new IStorage();
        static readonly IFriends friends = new IFriends();
        static bool inited;

        /// <summary>Starts the SDK; the stand-in's service needs no credentials.</summary>
        public static void Init(InitParams initParams) { inited = true; }

        /// <summary>Delivers what was posted before this call.</summary>
        public static void ProcessData()
        {
            Action[] due = pending.ToArray();
            pending.Clear();
            foreach (Action deliver in due) deliver();
        }

        /// <summary>Signs the user out and drops what is undelivered; stats and leaderboards stay for the run.</summary>
        public static void Shutdown()
        {
            inited = false;
            user.signedIn = false;
            pending.Clear();
        }

        public static IListenerRegistrar ListenerRegistrar() { return registrar; }

        public static IUser User() { return inited ? user : null; }

        public static IStats Stats() { return inited ? stats : null; }

        public static IStorage Storage() { return inited ? storage : null; }

        public static IFriends Friends() { return inited ? friends : null; }

        internal static void Post(Action delivery) { pending.Add(delivery); }

        /// <summary>Posts a call to every listener of that type registered when it is delivered.</summary>
        internal static void Post<T>(ListenerType type, Action<T> call) where T : IGalaxyListener
        {
            Post(() => registrar.Notify(type, call));
        }
    }

    public class InitParams
    {
        public InitParams(string clientID, string clientSecret) { }
    }

    /// <summary>A user's id; the local user is 1.</summary>
    public class GalaxyID
    {
        readonly ulong id;

        public GalaxyID() { }

        public GalaxyID(ulong id) { this.id = id; }

        public ulong ToUint64() { return id; }
    }

    /// <summary>The local user: signing in needs no account.</summary>
    public class IUser
    {
        internal static readonly GalaxyID LocalID = new GalaxyID(1);
        internal bool signedIn;

        /// <summary>The user is signed in on the next ProcessData.</summary>
        public void SignInGalaxy() { GalaxyInstance.Post(() => signedIn = true); }

        public bool SignedIn() { return signedIn; }

        public GalaxyID GetGalaxyID() { return LocalID; }
    }

    /// <summary>
    /// Stats, achievements and leaderboards, kept for the run. The local user is the only one, so a board holds
    /// at most its one score, at rank 1.
    /// </summary>
    public class IStats
    {
        readonly Dictionary<string, int> intStats = new Dictionary<string, int>();
        readonly Dictionary<string, float> floatStats = new Dictionary<string, float>();
        readonly Dictionary<string, uint> achievements = new Dictionary<string, uint>();
        readonly Dictionary<string, int> leaderboards = new Dictionary<string, int>();
        readonly List<(uint rank, int score, GalaxyID user)> requestedEntries = new List<(uint, int, GalaxyID)>();

        /// <summary>Success for the signed-in user, failure otherwise.</summary>
        public void RequestUserStatsAndAchievements()
        {
            if (GalaxyInstance.User().SignedIn())
                GalaxyInstance.Post<IUserStatsAndAchievementsRetrieveListener>(ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE,
                    l => l.OnUserStatsAndAchievementsRetrieveSuccess(IUser.LocalID));
            else
                GalaxyInstance.Post<IUserStatsAndAchievementsRetrieveListener>(ListenerType.USER_STATS_AND_ACHIEVEMENTS_RETRIEVE,
                    l => l.OnUserStatsAndAchievementsRetrieveFailure(IUser.LocalID, FailureReason.FAILURE_REASON_UNDEFINED));
        }

        /// <summary>The stat's value; 0 for one never set.</summary>
        public int GetStatInt(string name) { return intStats.TryGetValue(name, out int value) ? value : 0; }

        public float GetStatFloat(string name) { return floatStats.TryGetValue(name, out float value) ? value : 0f; }

        public void SetStatInt(string name, int value) { intStats[name] = value; }

        public void SetStatFloat(string name, float value) { floatStats[name] = value; }

        /// <summary>Whether the achievement is unlocked and when (seconds since 1970; 0 when locked).</summary>
        public void GetAchievement(string name, ref bool unlocked, ref uint unlockTime)
        {
            unlocked = achievements.TryGetValue(name, out unlockTime);
        }

        public void SetAchievement(string name)
        {
            if (!achievements.ContainsKey(name)) achievements[name] = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public void ClearAchievement(string name) { achievements.Remove(name); }

        /// <summary>Stats live in memory for the run: nothing to send.</summary>
        public void StoreStatsAndAchievements() { }

        public void ResetStatsAndAchievements()
        {
            intStats.Clear();
            floatStats.Clear();
            achievements.Clear();
        }

        /// <summary>Boards need no definitions here: the listeners get success.</summary>
        public void RequestLeaderboards()
        {
            GalaxyInstance.Post<ILeaderboardsRetrieveListener>(ListenerType.LEADERBOARDS_RETRIEVE, l => l.OnLeaderboardsRetrieveSuccess());
        }

        /// <summary>Keeps the user's best score on the board.</summary>
        public void SetLeaderboardScore(string name, int score)
        {
            if (!leaderboards.TryGetValue(name, out int best) || score > best) leaderboards[name] = score;
        }

        /// <summary>The entries at positions rangeStart to rangeEnd (0 is the best).</summary>
        public void RequestLeaderboardEntriesGlobal(string name, uint rangeStart, uint rangeEnd)
        {
            RequestEntries(name, rangeStart == 0);
        }

        /// <summary>The user's entry with up to countBefore entries above it and countAfter below.</summary>
        public void RequestLeaderboardEntriesAroundUser(string name, uint countBefore, uint countAfter, GalaxyID userID)
        {
            RequestEntries(name, userID.ToUint64() == IUser.LocalID.ToUint64());
        }

        /// <summary>The entries of those users.</summary>
        public void RequestLeaderboardEntriesForUsers(string name, GalaxyID[] userArray)
        {
            RequestEntries(name, userArray.Any(u => u.ToUint64() == IUser.LocalID.ToUint64()));
        }

        /// <summary>The entry at that index of the last request's result.</summary>
        public void GetRequestedLeaderboardEntry(uint index, ref uint rank, ref int score, ref GalaxyID userID)
        {
            (rank, score, userID) = requestedEntries[(int)index];
        }

        /// <summary>Keeps the user's entry as the result if it has a score and is asked for; the listeners get the count.</summary>
        void RequestEntries(string name, bool userAsked)
        {
            requestedEntries.Clear();
            if (userAsked && leaderboards.TryGetValue(name, out int score)) requestedEntries.Add((1, score, IUser.LocalID));
            uint count = (uint)requestedEntries.Count;
            GalaxyInstance.Post<ILeaderboardEntriesRetrieveListener>(ListenerType.LEADERBOARD_ENTRIES_RETRIEVE,
                l => l.OnLeaderboardEntriesRetrieveSuccess(name, count));
        }
    }

    /// <summary>Files kept in the folder "GalaxyStorage" under Application.persistentDataPath.</summary>
    public class IStorage
    {
        static string PathOf(string fileName)
        {
            string folder = Path.Combine(Application.persistentDataPath, "GalaxyStorage");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        public bool FileExists(string fileName) { return File.Exists(PathOf(fileName)); }

        public uint GetFileSize(string fileName) { return (uint)new FileInfo(PathOf(fileName)).Length; }

        /// <summary>Reads up to dataSize bytes of the file into data; returns the count read.</summary>
        public uint FileRead(string fileName, byte[] data, uint dataSize)
        {
            byte[] content = File.ReadAllBytes(PathOf(fileName));
            int count = Math.Min(content.Length, (int)dataSize);
            Array.Copy(content, data, count);
            return (uint)count;
        }

        public void FileWrite(string fileName, byte[] data, uint dataSize)
        {
            File.WriteAllBytes(PathOf(fileName), data.Take((int)dataSize).ToArray());
        }
    }

    /// <summary>The local user has no friends on the stand-in's service.</summary>
    public class IFriends
    {
        public void RequestFriendList() { }

        public uint GetFriendCount() { return 0; }

        public GalaxyID GetFriendByIndex(uint index) { throw new ArgumentOutOfRangeException(nameof(index), "The friend list is empty."); }

        /// <summary>The local user's name (the machine's user name); "" for anyone else.</summary>
        public string GetFriendPersonaName(GalaxyID userID)
        {
            return userID.ToUint64() == IUser.LocalID.ToUint64() ? Environment.UserName : "";
        }
    }
}
