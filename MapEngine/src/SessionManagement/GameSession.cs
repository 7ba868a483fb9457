using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using Galaxy.Api;
using Rewired;
using MapEngine.Serialization;
using StatsAndAchievements;
using static CharacterInput;

namespace SessionManagement
{
	// this is the game save session data, and it's only created when loading/starting a specific user
	// the complete session data file always stores all progress from all users, so each time a session
	// for a specific user is started/loaded we will have the progress that the user has achieved since
	// they've started the CURRENT game SESSION last time. This information is later relayed via merging
	// back to the "complete" session data file situated on the storage media, which everyone can access
	[Serializable()]
	public class GameSession
	{
		public static readonly string SAVEGAME_FILENAME = "savedata.msd";

		// user
		public string CurrentUserID { get; set; }

		// misc tutorials
		public bool TutorialCompleted_Reload { get; set; }
		public bool TutorialCompleted_Molotov { get; set; }
		public Dictionary<int, bool> TutorialCompleted_Vault { get; set;  }

		// story characters intro
		public Dictionary<string, int> MotionComicChoices { get; private set; }
		public Dictionary<string, bool> CharactersIntroShown { get; private set; }

		// story
		public Dictionary<int, GameLevelProgressData> storyProgress;
		public GameSession(string username, GameSession inheritedSession)
		{
			CurrentUserID = username;
			this.MotionComicChoices = inheritedSession == null? new Dictionary<string, int>() : new Dictionary<string, int>(inheritedSession.MotionComicChoices);
			this.CharactersIntroShown = inheritedSession == null? new Dictionary<string, bool>() : new Dictionary<string, bool>(inheritedSession.CharactersIntroShown);
			this.TutorialCompleted_Vault = inheritedSession == null? new Dictionary<int, bool>() : new Dictionary<int, bool>(inheritedSession.TutorialCompleted_Vault);
			this.TutorialCompleted_Reload = inheritedSession != null && inheritedSession.TutorialCompleted_Reload;
			this.TutorialCompleted_Molotov = inheritedSession != null && inheritedSession.TutorialCompleted_Molotov;

			this.storyProgress = inheritedSession == null? GameLevelProgressData.GenerateStoryLevelData() : inheritedSession.storyProgress;
		}



		private bool _currentLevelstartedFromBegin = false;
		private int _currentLevelIndex = -1;
		public bool CurrentLevelStartedFromBegin { get { return _currentLevelstartedFromBegin; } }
		public int CurrentLevelDeathCount { get; set; }
		public int CurrentLevelIndex 
		{ 
			get { return _currentLevelIndex; }
			set
			{
				if (value != _currentLevelIndex)
				{
					CurrentLevelDeathCount = 0;
				}
				_currentLevelIndex = value;
			}
		}
		public void SetStoryLevelStart(int levelIndex, bool startedFromBegin = true)
		{
			bool newLevelStart = _currentLevelIndex !=  levelIndex;
			CurrentLevelIndex = levelIndex;
			_currentLevelstartedFromBegin = startedFromBegin;

			// send analytics events
			if (startedFromBegin && newLevelStart)
			{
				var controlInterfaceYouPlayer = CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER);
				var controlInterfaceSidekick = CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK);
				AnalyticsManager.SendMilanoirEvent_LevelStart(levelIndex, 
				                                              controlInterfaceYouPlayer, // keyboard, dualshock, xbox360
				                                              controlInterfaceSidekick);

				if (!string.IsNullOrEmpty(controlInterfaceYouPlayer) 
				    && controlInterfaceYouPlayer != ControlInterfaceNames.SUFFIX_KEYBOARD
				    && ReInput.players.GetPlayer(Globals.TagDictionary.PLAYER) != null)
				{
					foreach (var joystick in ReInput.players.GetPlayer(Globals.TagDictionary.PLAYER).controllers.Joysticks)
					{
						AnalyticsManager.SendMilanoirEvent_ControllerID(joystick.name);
					}
				}


			}
		}
		public void AbortStoryLevelProgression()
		{
			_currentLevelIndex = -1;
			_currentLevelstartedFromBegin = false;
			CurrentLevelDeathCount = 0;
		}
		public void SetStoryLevelCompletion(int levelIndex, bool saveOnDisk = true)
		{
			// send analytics event
			bool wasLocked = !storyProgress[levelIndex].completed;

			storyProgress[levelIndex].completed = true;
            storyProgress[levelIndex].locked = false;
            storyProgress[levelIndex].maxDifficultyLevel = Mathf.Max(storyProgress[levelIndex].maxDifficultyLevel, (int)GameSettings.DIFFICULTY);

			if (storyProgress.ContainsKey(levelIndex+1))
			{
				storyProgress[levelIndex+1].locked = false;
			}

			if (Application.isPlaying && GameCheats.instance != null && GameCheats.instance.unlockAllLevels)
			{
				saveOnDisk = false;
			}

			if (saveOnDisk)
			{
				var saveMode = SaveMode.LocalBinarySerialization;
				// save to the GOG Galaxy cloud
				saveMode = SaveMode.GogCloud;

				SaveSession(this.CurrentUserID, saveMode);
			}

			if (_currentLevelstartedFromBegin && this.CurrentLevelDeathCount == 0)
			{ 
				switch (CurrentLevelIndex)
				{
				case 1: StatsManager.SetAchievementStatus(AchievementDictionary.IDs.NO_DEATH_1, true); break;
				case 2: StatsManager.SetAchievementStatus(AchievementDictionary.IDs.NO_DEATH_2, true); break;
				case 4: StatsManager.SetAchievementStatus(AchievementDictionary.IDs.NO_DEATH_4, true); break;
				case 5: StatsManager.SetAchievementStatus(AchievementDictionary.IDs.NO_DEATH_5, true); break;
				case 6: StatsManager.SetAchievementStatus(AchievementDictionary.IDs.NO_DEATH_6, true); break;
				case 7: StatsManager.SetAchievementStatus(AchievementDictionary.IDs.NO_DEATH_7, true); break;
				case 8: StatsManager.SetAchievementStatus(AchievementDictionary.IDs.NO_DEATH_8, true); break;
				}
			}

			if (wasLocked)
			{
				AnalyticsManager.SendMilanoirEvent_LevelUnlock(levelIndex, 
				                                               CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER), // keyboard, dualshock, xbox360
				                                               CharacterInput.ControlInterfaceNames.GetSuffixForTag(Globals.TagDictionary.PLAYER_SIDEKICK),
				                                               CurrentLevelDeathCount,
				                                               (int)GameSettings.DIFFICULTY);
			}

			// no matter what, set level started from begin to false
			_currentLevelstartedFromBegin = false;
			_currentLevelIndex = -1;

			// check whether all story progress is completed
			int lowestStoryCompletionLevel = 0;
			for (int i = 0; i < storyProgress.Count; ++i)
			{
				if (i != 0 && i != 3) // ignore the first one, that's the credits
				{
					if (!storyProgress[i].completed)
					{
						lowestStoryCompletionLevel = 0;
						break;
					}
					else
					{
						if (lowestStoryCompletionLevel == 0 || storyProgress[i].maxDifficultyLevel < lowestStoryCompletionLevel)
						{
							lowestStoryCompletionLevel = storyProgress[i].maxDifficultyLevel;
						}
					}
					
				}
				
			}

			if (lowestStoryCompletionLevel > 0)
			{
				if (lowestStoryCompletionLevel >= 50)
				{
					StatsManager.SetAchievementStatus(AchievementDictionary.IDs.COMPLETED_NORMAL, true);
				}
				if (lowestStoryCompletionLevel >= 60)
				{
					StatsManager.SetAchievementStatus(AchievementDictionary.IDs.COMPLETED_HARD, true);
				}
				if (lowestStoryCompletionLevel >= 70)
				{
					StatsManager.SetAchievementStatus(AchievementDictionary.IDs.COMPLETED_EXTREME, true);
				}
			}

		}

		public bool EverFinishedGame()
		{
			for (int i = 0; i < this.storyProgress.Count; ++i)
			{
				if (i != 0 && !this.storyProgress[i].completed /*first level was the credits, ignore it*/)
				{
					return false;
				}
			}
			return true;
		}

		public enum SaveMode
		{
			LocalBinarySerialization,
			SteamCloud,
			GogCloud
		}
		/// <summary>
		/// Save the serialized class to a binary file; should be called whenever the game needs to be saved
		/// </summary>
		public void SaveSession(string username, SaveMode mode)
		{
			if (mode == SaveMode.SteamCloud)
			{
				mode = SaveMode.LocalBinarySerialization;
			}

			switch (mode)
			{
			case SaveMode.LocalBinarySerialization:
			{
				BinaryFormatter save = new BinaryFormatter();
				string savePath = PathNames.GetSafeUserPathDirectory(username);

				if (!Directory.Exists(Application.persistentDataPath+"/"+savePath))
					Directory.CreateDirectory (Application.persistentDataPath+"/"+savePath);

                GameSession saveSession = this;

				// it may happen that the session is being saved before it has ever been merged with
				// the persistent data; so we always open the file and merge it with our current one first
				// prior to saving
				bool mustMergeSessions = false;
				if (File.Exists(Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME))
				{
					mustMergeSessions = true;
				}

				if (mustMergeSessions)
				{
					GameSession inputSession = GameSession.LoadSession(username, SaveMode.LocalBinarySerialization);

					if (inputSession != null)
					{
                        // important! create a legacy backup before we save, so that eventually we can recover saves which appear to be invalid
                        try
                        {
                            File.Copy (Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME, (Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME).Replace(".msd", ".bak"), true);
                        }
                        catch (IOException)
                        {
                        }

						try
						{
                            saveSession = saveSession + inputSession;
						}
						catch(GameSessionException)
						{
							saveSession = null;
						}
					}
					else
					{
						Debug.LogError ("saved file exists, but loaded session is null");
						saveSession = null;
					}
				}

				if (saveSession != null)
				{
					FileStream file = File.Create(Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME);
					save.Serialize(file, saveSession);
					file.Close();
				}
			}
			break;

			case SaveMode.GogCloud:
			{
				BinaryFormatter save = new BinaryFormatter();

				GameSession saveSession = this;

				// it may happen that the session is being saved before it has ever been merged with
				// the persistent data; so we always open the file and merge it with our current one first
				// prior to saving
				bool mustMergeSessions = false;
				if (GalaxyInstance.Storage() != null && GalaxyInstance.Storage().FileExists(SAVEGAME_FILENAME))
				{
					mustMergeSessions = true;
				}

				if (mustMergeSessions)
				{
					GameSession inputSession = GameSession.LoadSession(username, SaveMode.GogCloud);

					if (inputSession != null)
					{
						try
						{
							saveSession = saveSession + inputSession;
						}
						catch(GameSessionException)
						{
							Debug.LogError ("Game session exception during save!");
							saveSession = null;
						}
					}
					else
					{
						Debug.LogError ("saved file exists, but loaded session is null");
						saveSession = null;
					}
				}

				if (saveSession != null && GalaxyInstance.Storage() != null)
				{
					// Use a MemoryStream for serializing data - no need to use arrays directly when we can just do this.
					using (MemoryStream stream = new MemoryStream())
					{
						save.Serialize(stream, saveSession);
						GalaxyInstance.Storage().FileWrite(SAVEGAME_FILENAME, stream.ToArray(), (uint)stream.ToArray().Length);
						stream.Close();
					}
				}

				// also save locally
				SaveSession(username, SaveMode.LocalBinarySerialization);
			}
			break;

			}
		}

		/// <summary>
		/// Loads the saved data stored in the binary file into a new session for the user
		/// </summary>
		public static GameSession LoadSession(string username, SaveMode mode)
		{
			if (mode == SaveMode.SteamCloud)
			{
				mode = SaveMode.LocalBinarySerialization;
			}

			GameSession inputSession = null;

			switch (mode)
			{
			case SaveMode.LocalBinarySerialization:
			{
				string savePath = PathNames.GetSafeUserPathDirectory(username);

				if (File.Exists(Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME))
				{
					BinaryFormatter load = new BinaryFormatter();
					FileStream file = File.Open(Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME, FileMode.Open);
					try
					{
						inputSession = (GameSession)load.Deserialize(file);
					}
					catch (SerializationException)
					{
						file.Close ();
						string backupFile = (Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME).Replace(".msd", ".bak");
						if (File.Exists (backupFile))
						{
							load = new BinaryFormatter();
							file = File.Open(backupFile, FileMode.Open);
							try
							{
								inputSession = (GameSession)load.Deserialize(file);
							}
							catch (SerializationException)
							{
								file.Close ();

								// copy it first, so that we can keep it as a documented defect of the bak file
								if (!File.Exists(backupFile.Replace(".bak", ".err")))
								{
									File.Copy(backupFile, backupFile.Replace(".bak", ".err"));
								}
								inputSession = null;
							}
							file.Close ();
						}
					}
					file.Close ();
				}
			}
			break;

			case SaveMode.GogCloud:
			{
				if (GalaxyInstance.Storage() != null)
				{ 
					if (GalaxyInstance.Storage().FileExists(SAVEGAME_FILENAME))
					{
						// Read file contents into a byte array
						uint len = GalaxyInstance.Storage().GetFileSize(SAVEGAME_FILENAME);
						byte[] buffer = new byte[len];
						GalaxyInstance.Storage().FileRead(SAVEGAME_FILENAME, buffer, len);

						// Deserialize it
						BinaryFormatter load = new BinaryFormatter();
						using (MemoryStream stream = new MemoryStream(buffer))
						{
							try
							{
								inputSession = (GameSession)load.Deserialize(stream);
							}
							catch (SerializationException)
							{
								// broken save file in the cloud, but we may have a valid copy stored locally
								stream.Close ();
								return LoadSession(username, SaveMode.LocalBinarySerialization);
							}
							stream.Close();

						}

					}
					else
					{
						// no cloud save yet, but we may have one stored locally
						return LoadSession(username, SaveMode.LocalBinarySerialization);
					}
				}
				else
				{
					// local binary serialization
					return LoadSession (username, SaveMode.LocalBinarySerialization);
				}
			}
			break;

			}


			return new GameSession(username, inputSession); // new session, inheriting the loaded progress, tutorials, intros and choices if any
		}

		public static void DeleteSaveGame(string username)
		{
			string savePath = PathNames.GetSafeUserPathDirectory(username);
			if (File.Exists(Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME))
			{
				File.Delete(Application.persistentDataPath+"/"+savePath+"/"+SAVEGAME_FILENAME);
			}
		}

		public static GameSession operator+(GameSession a, GameSession b)
		{
			if (a.CurrentUserID != b.CurrentUserID)
			{
				throw new GameSessionException("Game session username mismatch!");
			}

			GameSession result = new GameSession(a.CurrentUserID, a);

			result.TutorialCompleted_Molotov = a.TutorialCompleted_Molotov || b.TutorialCompleted_Molotov;
            result.TutorialCompleted_Reload = a.TutorialCompleted_Reload || b.TutorialCompleted_Reload;

			foreach(KeyValuePair<int, bool> entry in a.TutorialCompleted_Vault)
            {
				if (result.TutorialCompleted_Vault.ContainsKey(entry.Key))
				{
					result.TutorialCompleted_Vault[entry.Key] = result.TutorialCompleted_Vault[entry.Key] || entry.Value;
				}
				else
				{
					result.TutorialCompleted_Vault[entry.Key] = entry.Value;
				}
            }

			foreach(KeyValuePair<int, bool> entry in b.TutorialCompleted_Vault)
            {
				if (result.TutorialCompleted_Vault.ContainsKey(entry.Key))
				{
					result.TutorialCompleted_Vault[entry.Key] = result.TutorialCompleted_Vault[entry.Key] || entry.Value;
				}
				else
				{
					result.TutorialCompleted_Vault[entry.Key] = entry.Value;
				}
            }



			foreach(KeyValuePair<string, bool> entry in a.CharactersIntroShown)
			{
				if (result.CharactersIntroShown.ContainsKey(entry.Key))
				{
					result.CharactersIntroShown[entry.Key] = result.CharactersIntroShown[entry.Key] || entry.Value;
				}
				else
				{
					result.CharactersIntroShown[entry.Key] = entry.Value;
				}
			}

			foreach(KeyValuePair<string, bool> entry in b.CharactersIntroShown)
			{
				if (result.CharactersIntroShown.ContainsKey(entry.Key))
				{
					result.CharactersIntroShown[entry.Key] = result.CharactersIntroShown[entry.Key] || entry.Value;
				}
				else
				{
					result.CharactersIntroShown[entry.Key] = entry.Value;
				}
			}

			foreach(KeyValuePair<string, int> entry in b.MotionComicChoices)
			{
				if (!result.MotionComicChoices.ContainsKey(entry.Key))
				{
					result.MotionComicChoices[entry.Key] = entry.Value;
				}
			}

			foreach(KeyValuePair<int, GameLevelProgressData> entry in a.storyProgress)
			{
				if (result.storyProgress.ContainsKey(entry.Key))
				{
					result.storyProgress[entry.Key].completed = result.storyProgress[entry.Key].completed || entry.Value.completed;
                    result.storyProgress[entry.Key].locked = result.storyProgress[entry.Key].locked && entry.Value.locked;
                    result.storyProgress[entry.Key].maxDifficultyLevel = Mathf.Max(result.storyProgress[entry.Key].maxDifficultyLevel, entry.Value.maxDifficultyLevel);
				}
				else
				{
                    result.storyProgress[entry.Key] = entry.Value;
				}
			}

			foreach(KeyValuePair<int, GameLevelProgressData> entry in b.storyProgress)
			{
				if (result.storyProgress.ContainsKey(entry.Key))
				{
					result.storyProgress[entry.Key].completed = result.storyProgress[entry.Key].completed || entry.Value.completed;
					result.storyProgress[entry.Key].locked = result.storyProgress[entry.Key].locked && entry.Value.locked;
					result.storyProgress[entry.Key].maxDifficultyLevel = Mathf.Max(result.storyProgress[entry.Key].maxDifficultyLevel, entry.Value.maxDifficultyLevel);
				}
				else
				{
					result.storyProgress[entry.Key] = entry.Value;
				}
			}

			return result;
		}

	}

	public class GameSessionException : Exception
	{
		public GameSessionException(string message)
		: base(message)
		{
		}
	}
}
