using ClipboardElrato.Core.Bluetooth;
using ClipboardElrato.Platform.System;

namespace ClipboardElrato.Platform.Bluetooth;

/// <summary>The PC's Bluetooth LE radio as a GATT central.</summary>
public sealed class WindowsBluetoothCentral(BluetoothCapabilityProbe probe) : IBluetoothCentral
{
}
