/*
 * Entry point for a 32-bit helper process that answers one command, /GetMIDIDevices, by printing
 * each MIDI output device as "id:name", one per line. It returns 0 on success and 1 on any error.
 */
using System;
using System.Windows.Forms;

internal class ConfiguratorProxy {
	static int Main(string[] Command) {
		// IntPtr.Size is 4 only in a 32-bit process.
		if(IntPtr.Size != 4) {
			MessageBox.Show("This application must be compiled in x86 mode.", "GalroVia MIDIMapper configurator proxy x86", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return 1;
		}
		if(Command.Length == 0) {
			Console.WriteLine("This program must be called by MIDIMapper.Configurator.exe");
			return 1;
		}
		if(Command[0].Length == 0 || Command[0][0] != '/') {
			Console.WriteLine("Bad command line parameters, aborting");
			return 1;
		}
		var cmd = Command[0].Substring(1);
		if(cmd == "GetMIDIDevices") {
			foreach(var dev in DeviceEnumeration.EnumerateDevices()) {
				Console.WriteLine("{0}:{1}", dev.Id, dev.Name);
			}
		}
		else
		{
			Console.WriteLine("Unknown command, aborting");
			return 1;
		}

		return 0;
	}
}
