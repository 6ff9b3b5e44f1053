/*
 * Lists the system's MIDI output devices through winmm. The device count is read once, then each
 * index from 0 to count-1 is queried for its capabilities and yielded lazily as a device tagged
 * with the current process architecture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal class DeviceEnumeration
{
	[DllImport("winmm.dll", EntryPoint = "midiOutGetNumDevs", SetLastError = true)]
	protected extern static uint MidiOutGetNumDevs();

	[DllImport("winmm.dll", EntryPoint = "midiOutGetDevCaps", SetLastError = true)]
	protected extern static void MidiOutGetDevCaps(UIntPtr uDeviceID, ref DeviceCaps pmoc, uint cbmmoc);

	/// <summary>
	/// Mirrors the native output-capabilities structure field by field, and Name is marshalled
	/// inline as a 32-character buffer, so field order and sizes must not change.
	/// </summary>
	protected struct DeviceCaps
	{
		public ushort ManufacturerId;
		public ushort ProductId;
		public uint DriverVersion;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string Name;
		public ushort Technology;
		public ushort VoiceCount;
		public ushort NoteCount;
		public ushort ChannelMask;
		public UInt32 Support;
	}

	internal static IEnumerable<MidiDevice> EnumerateDevices()
	{
		uint count = MidiOutGetNumDevs();
		MidiDevice.TargetArchitecture arch = IntPtr.Size == 8 ? MidiDevice.TargetArchitecture.x64 : MidiDevice.TargetArchitecture.x86;
		for (UInt32 i = 0; i < count; ++i)
		{
			DeviceCaps caps = default(DeviceCaps);
			// The struct's marshalled size tells the API how much it may fill.
			MidiOutGetDevCaps((UIntPtr)i, ref caps, (UInt32)Marshal.SizeOf(typeof(DeviceCaps)));
			yield return new MidiDevice((Int32)i, caps.Name, arch);
		}
	}
}
