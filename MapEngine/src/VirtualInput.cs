using UnityEngine;
using System.Collections.Generic;
using Rewired;

// A service used to emulate custom devices with axis inputs
public static class VirtualInput
{
	// All the devices we have
	private static Dictionary<string,VirtualDevice> devices = new Dictionary<string, VirtualDevice>();

	// Adds a new virtual device with the given name
	public static void ConnectDevice(string deviceName)
	{
		// Indexer assignment replaces an existing device with the same name, discarding all its
		// axis values.
		devices[deviceName] = new VirtualDevice();
	}

	// Disconnects a device, if it was previously connected
	public static void DisconnectDevice(string deviceName)
	{
		// Remove already returns false for a missing key, so the check only documents intent.
		if (devices.ContainsKey(deviceName))
			devices.Remove(deviceName);
	}

	// Gets the current axis value from a device. This will throw an exception if
	// the device was not previously connected
	public static float GetAxis(string deviceName, string axisName)
	{
		// Throws KeyNotFoundException for an unknown axis name too, not only for an unknown
		// device.
		return devices[deviceName].axis[axisName];
	}

	// Sets the axis value in one of our virtual device. If the device or axis don't
	// exist, they will be created. 
	public static void SetAxis(string deviceName, string axisName, float value)
	{
		// Creating the device on demand lets SetAxis be called before ConnectDevice.
		if (!devices.ContainsKey(deviceName))
			ConnectDevice(deviceName);
		devices[deviceName].axis[axisName] = value;
	}
}

// Virtual device, just a way to organize our axis variables
class VirtualDevice
{
	// Dictionary containing all our virtual axis, we can access each of them by name
	public Dictionary<string, float> axis = new Dictionary<string, float>();
}
