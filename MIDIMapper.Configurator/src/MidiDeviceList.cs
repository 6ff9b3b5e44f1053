using System.Collections.Generic;

/// <summary>
/// The devices that MidiMapperSetup.GetDevices builds. A name is listed once: a device seen again
/// under that name adds its architecture flag to the listed one.
/// </summary>
internal class MidiDeviceList : List<MidiDevice> {
	#region Methods

	#region INTERNAL

	internal void AddOrMerge(MidiDevice device) {
		MidiDevice listed = Find(d => d.Name == device.Name);
		if (listed == null) {
			Add(device);
		} else {
			listed.Architecture |= device.Architecture;
		}
	}

	#endregion

	#endregion
}
