using UnityEngine;
using Rewired;

/// <summary>
/// Which input devices are there and which one asked to play. Devices are named by the
/// CharacterInput.ControlInterfaceNames suffixes: the keyboard (with the mouse) and two joypads.
/// </summary>
public static class InputHelper
{
    private static readonly string[] DEVICE_SUFFIXES =
    {
        CharacterInput.ControlInterfaceNames.SUFFIX_KEYBOARD,
        CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_1,
        CharacterInput.ControlInterfaceNames.SUFFIX_JOYPAD_2,
    };

    /// <summary>
    /// Gives the menus' system player every device there is, so any of them can drive the menus.
    /// </summary>
    public static void Initalize()
    {
        Player systemPlayer = ReInput.players.GetSystemPlayer();
        systemPlayer.controllers.AddController(ReInput.controllers.GetController(ControllerType.Keyboard, 0), false);
        systemPlayer.controllers.AddController(ReInput.controllers.GetController(ControllerType.Mouse, 0), false);
        for (int i = 0; i < GetConnectedJoystickNumber() && i < 2; i++)
        {
            systemPlayer.controllers.AddController(ReInput.controllers.GetController(ControllerType.Joystick, i), false);
        }
    }

    /// <summary>
    /// The suffix of the device whose join button ("Join" + suffix) went down this frame, or an
    /// empty string. Without includeReserved, devices already bound to a player are skipped.
    /// </summary>
    public static string GetJoinInput(bool includeReserved)
    {
        foreach (string suffix in DEVICE_SUFFIXES)
        {
            if (Input.GetButtonDown("Join" + suffix) && (includeReserved || !CharacterInput.ControlInterfaceNames.IsSuffixReserved(suffix)))
            {
                return suffix;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Two players need the keyboard and at least one joypad.
    /// </summary>
    public static bool EnoughDevicesForTwoPlayers()
    {
        return GetConnectedJoystickNumber() >= 1;
    }

    /// <summary>
    /// Joypads plugged in; the engine keeps an empty name in the slot of one unplugged.
    /// </summary>
    public static int GetConnectedJoystickNumber()
    {
        int count = 0;
        foreach (string joystickName in Input.GetJoystickNames())
        {
            if (!string.IsNullOrEmpty(joystickName))
            {
                count++;
            }
        }
        return count;
    }
}
