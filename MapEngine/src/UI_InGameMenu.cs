using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Rewired;
using SessionManagement;

/// <summary>
/// The pause menu PauseManager shows while the game is paused: Resume, Restart (reloads the scene,
/// which starts again from the last checkpoint) and Menu (back to the main menu). VerticalMenu
/// moves the selection, Submit confirms it and Cancel resumes. Game time is stopped meanwhile, so
/// nothing here uses it.
/// </summary>
public class UI_InGameMenu : MonoBehaviour
{
    public enum Option
    {
        Resume,
        Restart,
        MainMenu
    }

    private readonly string CONTROLLERNAME_SUBMIT = "Submit";
    private readonly string CONTROLLERNAME_CANCEL = "Cancel";

    /// <summary>
    /// One label per Option, in the order of the enum; the selected one is drawn white, the others
    /// gray.
    /// </summary>
    public Text[] optionLabels;

    private Option selection;
    private bool lockInput;
    private string callingPlayerTag;

    /// <summary>
    /// Opens the menu on Resume for the player (tag) who paused.
    /// </summary>
    public void Show(string callingPlayerTag)
    {
        this.callingPlayerTag = callingPlayerTag;
        selection = Option.Resume;
        // A stick already held when pausing moves the selection only after it is released.
        lockInput = true;
        gameObject.SetActive(true);
        RefreshLabels();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    void Update()
    {
        float axis = ReInput.players.GetSystemPlayer().GetAxis("VerticalMenu");
        // One step per push, as in the other menus; the selection stops at the ends.
        if (axis > 0.5f || axis < -0.5f)
        {
            if (!lockInput)
            {
                selection = (Option)Mathf.Clamp((int)selection + (axis > 0f ? -1 : 1), 0, optionLabels.Length - 1);
                lockInput = true;
                RefreshLabels();
            }
        }
        else
        {
            lockInput = false;
        }

        if (ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_SUBMIT))
        {
            Confirm(selection);
        }
        else if (ReInput.players.GetSystemPlayer().GetButtonDown(CONTROLLERNAME_CANCEL))
        {
            Confirm(Option.Resume);
        }
    }

    /// <summary>
    /// Every option first unpauses: PauseManager gives back time, AI, inputs and sound and hides
    /// this menu before the scene changes.
    /// </summary>
    private void Confirm(Option option)
    {
        FindObjectOfType<PauseManager>().SetPause(false, callingPlayerTag);
        UI_MenuButton.PlayClickSound(true);

        switch (option)
        {
            case Option.Restart:
                SceneManager.LoadScene(SceneManager.GetActiveScene().name);
                break;
            case Option.MainMenu:
                GameFlow.ReturnToMenu();
                break;
        }
    }

    private void RefreshLabels()
    {
        for (int i = 0; i < optionLabels.Length; i++)
        {
            optionLabels[i].color = (i == (int)selection) ? Color.white : Color.gray;
        }
    }
}
