/*
 * Shows an online leaderboard beside the level selector and drives it from menu input. Update
 * reads the system player's horizontal menu axis and cancel button. Pushing left on the first
 * player-number entry opens the panel, left and right then cycle through the six filters, and
 * cancel closes it. Opening and closing run ShowRoutine, which slides the selector's film strip
 * and pointer aside and fades the container. Each filter change runs RefreshData, which updates
 * labels and starts RefreshData_ to query LeaderboardManager.Connector and fill rows;
 * CurrentStatus is the shared state that gates these transitions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using Leaderboard;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UI_LeaderboardViewer : MonoBehaviour
{
	/// <summary>
	/// Its value matches the literal 10-second wait in RefreshData_, which does not read this
	/// constant.
	/// </summary>
	private const float REFRESH_TIMEOUT = 10f;

	public const int MAX_RESULTS = 20;

	/// <summary>
	/// Equals the per-frame slide step in ShowRoutine, which uses the literal 10 instead of this
	/// constant.
	/// </summary>
	private const float SHOW_SPEED = 10f;

	public UI_LevelSelector levelSelector;

	public RectTransform leaderboardContainer;

	public RectTransform overlay;

	public Text label_levelTitle;

	public Text label_filter;

	public Text label_errorMessage;

	/// <summary>
	/// Player-number selection seen on the previous frame; a change sets waitRelease, and a value
	/// of 0 is required before left can open the panel.
	/// </summary>
	private int lastPlayersSelectionIndex;

	/// <summary>
	/// Set when the player-number selection changes, so the same left press that moved it cannot
	/// also open the panel or change the filter; cleared once the horizontal axis is back at zero
	/// or pushed right.
	/// </summary>
	private bool waitRelease;

	/// <summary>
	/// Starts as Closed, the enum's default value.
	/// </summary>
	public UI_LeaderboardViewer.Status CurrentStatus { get; private set; }

	public UI_LeaderboardViewer.Filter CurrentFilter { get; private set; }

	/// <summary>
	/// Resetting to Closed lets Open() be accepted after the object is enabled again, and ends the
	/// status-checked loops in ShowRoutine.
	/// </summary>
	private void OnDisable()
	{
		this.CurrentStatus = UI_LeaderboardViewer.Status.Closed;
	}

	private void Update()
	{
		if (this.levelSelector.SelectionIndex_playerNumber != this.lastPlayersSelectionIndex)
		{
			this.waitRelease = true;
		}
		// While data loads the status is Refreshing, so held or repeated left input is ignored
		// until RefreshData_ sets Open again.
		if (!this.waitRelease && ReInput.players.GetSystemPlayer().GetAxis("HorizontalMenu") < -0.5f)
		{
			if (!this.levelSelector.InputLocked)
			{
				if (this.lastPlayersSelectionIndex == 0 && this.CurrentStatus == UI_LeaderboardViewer.Status.Closed)
				{
					this.Open();
				}
				else if (this.CurrentStatus == UI_LeaderboardViewer.Status.Open)
				{
					// Example: decrementing TopPlayers_1P (0) gives -1, which wraps to 6 - 1 = 5,
					// Friends_2P.
					this.CurrentFilter--;
					if (this.CurrentFilter < UI_LeaderboardViewer.Filter.TopPlayers_1P)
					{
						this.CurrentFilter = (UI_LeaderboardViewer.Filter)(Enum.GetValues(typeof(UI_LeaderboardViewer.Filter)).Length - 1);
					}
					this.RefreshData(false);
				}
			}
		}
		else if (ReInput.players.GetSystemPlayer().GetAxis("HorizontalMenu") > 0.5f)
		{
			if (!this.levelSelector.InputLocked && this.CurrentStatus == UI_LeaderboardViewer.Status.Open)
			{
				// Modulo wraps forward: Friends_2P (5) + 1 = 6, and 6 % 6 = 0, TopPlayers_1P.
				this.CurrentFilter = (UI_LeaderboardViewer.Filter)((int)(this.CurrentFilter + 1) % Enum.GetValues(typeof(UI_LeaderboardViewer.Filter)).Length);
				this.RefreshData(false);
			}
		}
		else if (ReInput.players.GetSystemPlayer().GetButtonDown(UI_LevelSelector.CONTROLLERNAME_CANCEL) && (this.CurrentStatus == UI_LeaderboardViewer.Status.Open || (this.CurrentStatus == UI_LeaderboardViewer.Status.Refreshing && !this.overlay.gameObject.activeSelf)))
		{
			this.Close();
		}
		// Recorded after the checks above so the next frame compares against this frame's
		// selection.
		this.lastPlayersSelectionIndex = this.levelSelector.SelectionIndex_playerNumber;
		// Release means the axis is at zero or pushed right, so holding left keeps input blocked.
		if (this.waitRelease && ReInput.players.GetSystemPlayer().GetAxis("HorizontalMenu") >= 0f)
		{
			this.waitRelease = false;
		}
	}

	/// <summary>
	/// Ignored unless Closed, so calls during an animation start no second coroutine.
	/// </summary>
	public void Open()
	{
		if (this.CurrentStatus == UI_LeaderboardViewer.Status.Closed)
		{
			this.CurrentStatus = UI_LeaderboardViewer.Status.Opening;
			base.StartCoroutine(this.ShowRoutine(true));
		}
	}

	/// <summary>
	/// Ignored unless Open, so a close cannot start during opening, closing or an unfinished
	/// refresh.
	/// </summary>
	public void Close()
	{
		if (this.CurrentStatus == UI_LeaderboardViewer.Status.Open)
		{
			this.CurrentStatus = UI_LeaderboardViewer.Status.Closing;
			base.StartCoroutine(this.ShowRoutine(false));
		}
	}

	/// <summary>
	/// With onlyLabels true, only the title, the filter label and the error text are reset.
	/// Otherwise the status becomes Refreshing and RefreshData_ fetches rows. The title key is the
	/// LEVELS category prefix plus the selected level's description title.
	/// </summary>
	private void RefreshData(bool onlyLabels)
	{
		if (!onlyLabels)
		{
			this.CurrentStatus = UI_LeaderboardViewer.Status.Refreshing;
		}
		this.label_levelTitle.text = ScriptLocalization.Get(Globals.Localization.LocCategories.LEVELS + this.levelSelector.descriptions[this.levelSelector.selectionIndex].title);
		this.HideErrorMessage();
		switch (this.CurrentFilter)
		{
		case UI_LeaderboardViewer.Filter.TopPlayers_1P:
			this.label_filter.text = ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_topplayer") + " - " + ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_oneplayer");
			break;
		case UI_LeaderboardViewer.Filter.SurroundingPlayers_1P:
			this.label_filter.text = ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_near") + " - " + ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_oneplayer");
			break;
		case UI_LeaderboardViewer.Filter.TopPlayers_2P:
			this.label_filter.text = ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_topplayer") + " - " + ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_twoplayers");
			break;
		case UI_LeaderboardViewer.Filter.SurroundingPlayers_2P:
			this.label_filter.text = ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_near") + " - " + ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_twoplayers");
			break;
		case UI_LeaderboardViewer.Filter.Friends_1P:
			this.label_filter.text = ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_friends") + " - " + ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_oneplayer");
			break;
		case UI_LeaderboardViewer.Filter.Friends_2P:
			this.label_filter.text = ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_friends") + " - " + ScriptLocalization.Get(Globals.Localization.LocCategories.MENU + "menu_arenafilter_twoplayers");
			break;
		}
		if (!onlyLabels)
		{
			base.StartCoroutine(this.RefreshData_());
		}
	}

	private void FillEntry(Transform entryObj, LeaderboardManager.LeaderboardEntry entry)
	{
		// Position is clamped to nine digits, so position 3 shows "3." and any larger value shows
		// at most 999999999.
		entryObj.Find("Number").GetComponent<Text>().text = string.Format("{0}.", Mathf.Min(entry.position, 999999999));
		entryObj.Find("Name").GetComponent<Text>().text = entry.name;
		entryObj.Find("Score").GetComponent<Text>().text = entry.score.ToString();
	}

	public void ShowErrorMessage(string message)
	{
		this.label_errorMessage.gameObject.SetActive(true);
		this.label_errorMessage.text = message;
	}

	public void HideErrorMessage()
	{
		this.label_errorMessage.gameObject.SetActive(false);
		this.label_errorMessage.text = string.Empty;
	}

	/// <summary>
	/// Opening sets labels, hides the left arrow, and slides the film strip and pointer right 10
	/// units per frame until the strip's anchored x reaches 350. The container then fades in over
	/// about one second, the status becomes Open and data is fetched. Closing fades twice as fast,
	/// then slides back 15 units per frame until x is at most 0. Every loop also stops if the
	/// status leaves Opening or Closing.
	/// </summary>
	private IEnumerator ShowRoutine(bool show)
	{
		if (show)
		{
			this.RefreshData(true);
			this.levelSelector.arrowLeft.GetComponent<Image>().enabled = false;
			while (this.levelSelector.filmSelector.anchoredPosition.x < 350f && this.CurrentStatus == UI_LeaderboardViewer.Status.Opening)
			{
				this.levelSelector.filmSelector.Translate(Vector3.right * 10f);
				this.levelSelector.pointer.GetComponent<RectTransform>().Translate(Vector3.right * 10f);
				yield return null;
			}
			this.leaderboardContainer.GetComponent<CanvasGroup>().alpha = 0f;
			this.leaderboardContainer.gameObject.SetActive(true);
			while (this.leaderboardContainer.GetComponent<CanvasGroup>().alpha < 1f && this.CurrentStatus == UI_LeaderboardViewer.Status.Opening)
			{
				this.leaderboardContainer.GetComponent<CanvasGroup>().alpha += Time.deltaTime;
				yield return null;
			}
			// Alpha is set to full here because the fade loop may have ended early on a status
			// change.
			this.leaderboardContainer.GetComponent<CanvasGroup>().alpha = 1f;
			this.CurrentStatus = UI_LeaderboardViewer.Status.Open;
			this.RefreshData(false);
			yield break;
		}
		this.leaderboardContainer.GetComponent<CanvasGroup>().alpha = 1f;
		while (this.leaderboardContainer.GetComponent<CanvasGroup>().alpha > 0f && this.CurrentStatus == UI_LeaderboardViewer.Status.Closing)
		{
			this.leaderboardContainer.GetComponent<CanvasGroup>().alpha -= Time.deltaTime * 2f;
			yield return null;
		}
		this.leaderboardContainer.gameObject.SetActive(false);
		while (this.levelSelector.filmSelector.anchoredPosition.x > 0f && this.CurrentStatus == UI_LeaderboardViewer.Status.Closing)
		{
			this.levelSelector.filmSelector.Translate(Vector3.left * 10f * 1.5f);
			this.levelSelector.pointer.GetComponent<RectTransform>().Translate(Vector3.left * 10f * 1.5f);
			yield return null;
		}
		// The pointer's anchored position is reset exactly, since frame-sized steps may not land
		// on the start.
		this.levelSelector.pointer.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
		this.levelSelector.arrowLeft.GetComponent<Image>().enabled = true;
		this.CurrentStatus = UI_LeaderboardViewer.Status.Closed;
		yield break;
	}

	/// <summary>
	/// Fades the overlay in over about half a second, hides old rows, and issues one query for the
	/// current filter. It then waits for the callback, fills rows or shows an error, fades the
	/// overlay out and returns the status to Open.
	/// </summary>
	private IEnumerator RefreshData_()
	{
		this.overlay.GetComponent<CanvasGroup>().alpha = 0f;
		this.overlay.gameObject.SetActive(true);
		while (this.overlay.GetComponent<CanvasGroup>().alpha < 1f)
		{
			this.overlay.GetComponent<CanvasGroup>().alpha += Time.deltaTime * 2f;
			yield return null;
		}
		// Only children whose names start with UILeaderboardEntry are hidden, so other children of
		// Leaderboard stay visible.
		foreach (Transform transform in this.leaderboardContainer.Find("Leaderboard"))
		{
			if (transform.name.StartsWith("UILeaderboardEntry"))
			{
				transform.gameObject.SetActive(false);
			}
		}
		LeaderboardManager.LeaderboardEntry[] entries = null;
		// Example: level index 3 with TopPlayers_2P gives "arena_3_2p"; any 1P filter gives the 1p
		// suffix.
		string boardname = string.Format("arena_{0}_{1}", this.levelSelector.selectionIndex, (this.CurrentFilter != UI_LeaderboardViewer.Filter.SurroundingPlayers_2P && this.CurrentFilter != UI_LeaderboardViewer.Filter.TopPlayers_2P && this.CurrentFilter != UI_LeaderboardViewer.Filter.Friends_2P) ? "1p" : "2p");
		bool success = false;
		switch (this.CurrentFilter)
		{
		case UI_LeaderboardViewer.Filter.TopPlayers_1P:
		case UI_LeaderboardViewer.Filter.TopPlayers_2P:
			// The callback writes the captured locals, which the loop below polls each frame. Each
			// query asks for 20 rows, the same value as MAX_RESULTS.
			LeaderboardManager.Connector.GetTopPlayers(boardname, 20, delegate(bool s, LeaderboardManager.LeaderboardEntry[] res)
			{
				success = s;
				entries = res;
			});
			break;
		case UI_LeaderboardViewer.Filter.SurroundingPlayers_1P:
		case UI_LeaderboardViewer.Filter.SurroundingPlayers_2P:
			LeaderboardManager.Connector.GetNearPlayers(boardname, null, 20, delegate(bool s, LeaderboardManager.LeaderboardEntry[] res)
			{
				success = s;
				entries = res;
			});
			break;
		case UI_LeaderboardViewer.Filter.Friends_1P:
		case UI_LeaderboardViewer.Filter.Friends_2P:
			LeaderboardManager.Connector.GetFriends(boardname, null, 20, delegate(bool s, LeaderboardManager.LeaderboardEntry[] res)
			{
				success = s;
				entries = res;
			});
			break;
		}
		bool abort = false;
		float elapsed = 0f;
		// Stops when a non-null array arrives, cancel is pressed, or 10 seconds of frame time
		// pass. A callback that leaves the array null keeps it waiting until cancel or the
		// timeout.
		while (entries == null && !abort && elapsed < 10f)
		{
			if (ReInput.players.GetSystemPlayer().GetButtonDown(UI_LevelSelector.CONTROLLERNAME_CANCEL))
			{
				abort = true;
			}
			elapsed += Time.deltaTime;
			yield return null;
		}
		if (entries != null)
		{
			if (entries.Length > 0)
			{
				for (int i = 0; i < entries.Length; i++)
				{
					// Rows are taken by child index, so Leaderboard needs at least entries.Length
					// children with the row objects first. Each row appears 0.1 s after the
					// previous one.
					Transform entry = this.leaderboardContainer.Find("Leaderboard").GetChild(i);
					entry.gameObject.SetActive(true);
					this.FillEntry(entry, entries[i]);
					yield return new WaitForSeconds(0.1f);
				}
			}
			else if (!abort)
			{
				// An empty result is explained in this order: no network reachability, then a
				// failed request, then a successful but empty board.
				bool flag = Application.internetReachability > NetworkReachability.NotReachable;
				if (!flag)
				{
					this.ShowErrorMessage(ScriptLocalization.Get("menu/menu_generic_noNetworkConnection"));
				}
				else if (!success)
				{
					this.ShowErrorMessage(ScriptLocalization.Get("menu/menu_generic_failedToGetData"));
				}
				else
				{
					this.ShowErrorMessage(ScriptLocalization.Get("menu/menu_generic_noData"));
				}
			}
		}
		else if (!abort)
		{
			// A null result after the wait is the timeout case; after a cancel no message is
			// shown.
			this.ShowErrorMessage(ScriptLocalization.Get("menu/menu_generic_failedToGetData"));
		}
		while (this.overlay.GetComponent<CanvasGroup>().alpha > 0f)
		{
			this.overlay.GetComponent<CanvasGroup>().alpha -= Time.deltaTime * 2f;
			yield return null;
		}
		this.overlay.gameObject.SetActive(false);
		// Status returns to Open even after a cancel or an error, which re-enables filter changes
		// in Update.
		this.CurrentStatus = UI_LeaderboardViewer.Status.Open;
		yield break;
	}

	/// <summary>
	/// Member order sets the cycling order in Update; the three 2P members select the 2p board
	/// suffix.
	/// </summary>
	public enum Filter
	{
		TopPlayers_1P,
		SurroundingPlayers_1P,
		TopPlayers_2P,
		SurroundingPlayers_2P,
		Friends_1P,
		Friends_2P
	}

	/// <summary>
	/// Refreshing is entered from Open and is left when RefreshData_ sets Open again.
	/// </summary>
	public enum Status
	{
		Closed,
		Opening,
		Open,
		Closing,
		Refreshing
	}
}
