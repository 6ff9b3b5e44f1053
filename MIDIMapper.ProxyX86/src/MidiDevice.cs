/*
 * Holds a MIDI device's fixed id and name along with an architecture tag that can be changed
 * later; ToString returns only the name.
 */
using System;
using System.Runtime.InteropServices;

internal class MidiDevice {

	private readonly Int32 id;
	private readonly string name;
	private TargetArchitecture architecture;

	public int Id {
		get { return this.id; }
	}

	public string Name {
		get { return this.name; }
	}

	public TargetArchitecture Architecture {
		get {
			return this.architecture;
		}
		set {
			this.architecture = value;
		}
	}

	public MidiDevice(Int32 id, string name, TargetArchitecture arch = TargetArchitecture.Undefined) {
		this.id = id;
		this.name = name;
		// Undefined falls back to the running process: 8-byte pointers give x64, otherwise x86.
		this.architecture = arch == TargetArchitecture.Undefined ? (IntPtr.Size == 8 ? TargetArchitecture.x64 : TargetArchitecture.x86) : arch;
	}

	public override string ToString() {
		return this.name;
	}

	/// <summary>
	/// As flags, x86x64 equals x86 | x64.
	/// </summary>
	[Flags]
	internal enum TargetArchitecture : int {
		Undefined = 0,
		x86 = 1,
		x64 = 2,
		x86x64 = 3,
	}
}
