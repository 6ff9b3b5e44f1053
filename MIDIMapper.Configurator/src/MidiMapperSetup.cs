/*
 * Helpers for a Windows MIDI mapper configurator. They detect process and OS bitness and the
 * Windows version, and list MIDI devices. On a 64-bit process, x86 devices come from a 32-bit
 * proxy executable, and its output is parsed and merged with the native list. They also read and
 * write the chosen mapper name in the current user's registry, add or remove a Control Panel
 * entry, and call native install or uninstall exports on Windows 8 or later. The device list and
 * the bitness flag are cached in static fields after first use. The proxy path is only set when
 * the static constructor finds a 64-bit OS.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class MidiMapperSetup {
	#region Constants

	#region PUBLIC

	internal const string ProductName = "GalroVia MIDIMapper";
	internal const string MidiMapKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Multimedia\MIDIMap";
	internal const string szPname = "szPname";
	internal const string Drivers32KeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Drivers32";
	internal const string MapperDllPath = @"MIDIMapper\MIDIMapper.dll";
	internal const string WdmAudioDriverName = "wdmaud.drv";
	internal const string MidiMapperDriverName = "midimapper";
	internal const string MidiMapDllName = "midimap.dll";
	public const string CheckUpdates = "CheckUpdates";
	internal const string ShellClsid = "{CD10D99A-D7CE-411F-9B59-F1D5F4E484B5}";

	#endregion

	#region PRIVATE

	private const string ConfiguratorExeName = "MIDIMapper.Configurator.exe";
	private const string ProxyX86ExeName = "MIDIMapper.ProxyX86.exe";

	#endregion

	#endregion

	#region Static Fields

	#region PRIVATE

	private static readonly string ConfiguratorPath = Path.Combine(Application.StartupPath, ConfiguratorExeName);

	/// <summary>
	/// Stays null on a 32-bit OS. It is only read by RunProxyCommand, which GetDevices calls only
	/// from a 64-bit process, so the OS is then 64-bit and the path is set.
	/// </summary>
	private static readonly string ProxyX86Path;

	/// <summary>
	/// Built on the first GetDevices call; every later call returns this same instance without
	/// enumerating again.
	/// </summary>
	private static MidiDeviceList devices;

	/// <summary>
	/// Null until IsRunningOn64BitOs first runs, then holds its answer for the rest of the process.
	/// </summary>
	private static bool? isRunningOn64BitOs;

	#endregion

	#endregion

	#region Static Constructors

	static MidiMapperSetup() {
		if (IsRunningOn64BitOs()) {
			ProxyX86Path = Path.Combine(Application.StartupPath, ProxyX86ExeName);
		}
	}

	#endregion

	#region Methods

	#region INTERNAL

	/// <summary>
	/// GetModuleHandle only finds modules already loaded in this process, so an unloaded module
	/// gives false rather than being loaded.
	/// </summary>
	internal static bool ModuleExportExists(string moduleName, string methodName) {
		IntPtr moduleHandle = GetModuleHandle(moduleName);
		if (moduleHandle == IntPtr.Zero) {
			return false;
		}
		return (GetProcAddress(moduleHandle, methodName) != IntPtr.Zero);
	}

	/// <summary>
	/// A 32-bit process on 64-bit Windows gets true from IsWow64Process and caches true. If the
	/// export is missing, the &amp;&amp; short-circuits to false without calling it.
	/// </summary>
	internal static bool IsRunningOn64BitOs() {
		if (!isRunningOn64BitOs.HasValue) {
			if (IsProcess64Bit()) {
				// If the executable is 64-bit then it's definitely not running under WoW64
				isRunningOn64BitOs = true;
			} else {
				// the executable is 32-bit, check if there's the kernel32.dll!IsWow64Process exported function
				bool isWow64 = false;
				// if so, check if we're running on 64-bit architecture via WoW64
				isRunningOn64BitOs = ModuleExportExists("kernel32.dll", "IsWow64Process") && IsWow64Process(Process.GetCurrentProcess().Handle, out isWow64) && isWow64;
			}
		}
		return isRunningOn64BitOs.Value;
	}

	#endregion

	#region PUBLIC

	public static bool IsProcess64Bit() {
		// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
		return (IntPtr.Size == 8);
	}

	/// <summary>
	/// Windows 8 reports version 6.2, so 6.1 gives false and 6.2 or 10.0 give true.
	/// </summary>
	public static bool IsWindows8OrLater() {
		Version version = Environment.OSVersion.Version;
		return (version.Major > 6 || (version.Major == 6 && version.Minor >= 2));
	}

	#endregion

	#endregion

	#region Static Methods

	#region INTERNAL

	internal static MidiDeviceList GetDevices() {
		if (devices == null) {
			devices = new MidiDeviceList();
			foreach (MidiDevice device in DeviceEnumeration.EnumerateDevices()) {
				// Native entries are rebuilt from Id and Name with an Undefined architecture
				// before AddOrMerge; only proxy entries are tagged x86.
				devices.AddOrMerge(new MidiDevice(device.Id, device.Name, MidiDevice.TargetArchitecture.Undefined));
			}
			if (IsProcess64Bit()) {
				// running as a 64-bit process, x86 devices are enumerated through the x86 proxy
				ProcessResult result = RunProxyCommand("GetMIDIDevices");
				// A nonzero exit code, including the 255 returned on timeout or failure, leaves only
				// the native devices.
				if (result.ExitCode == 0) {
					// x86 proxy executed successfully, collect its results and add them to the available ones
					foreach (string line in result.Output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)) {
						string[] parts = line.Split(new char[] { ':' }, 2);
						int id;
						// Proxy lines have the form "id:name", split at the first colon only, so
						// "3:USB MIDI: Port 1" gives id 3 and name "USB MIDI: Port 1".
						if (parts.Length == 2 && int.TryParse(parts[0], out id)) {
							string name = parts[1];

							MidiDevice x86Device = new MidiDevice(id, name, MidiDevice.TargetArchitecture.x86);
							devices.AddOrMerge(x86Device);
						}
					}
				}
			}
		}
		return devices;
	}

	internal static string GetSavedMapperName() {
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MidiMapKeyPath)) {
			// CreateSubKey creates the key if absent, and a missing value reads as an empty
			// string.
			return key.GetValue(szPname, string.Empty).ToString();
		}
	}

	internal static void SaveMapperName(string mapperName) {
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MidiMapKeyPath)) {
			key.SetValue(szPname, mapperName);
		}
	}

	/// <summary>
	/// Writes the machine-wide Control Panel namespace key and the CLSID keys under
	/// HKEY_CLASSES_ROOT, which needs administrator rights. Any exception shows a message and
	/// returns false, and keys written before the failure remain.
	/// </summary>
	internal static bool RegisterControlPanel() {
		try {
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ControlPanel\NameSpace\" + ShellClsid)) {
				key.SetValue(null, ProductName);
			}

			using (RegistryKey r = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + ShellClsid)) {
				r.SetValue(null, ProductName);
				r.SetValue("LocalizedString", ProductName);
				r.SetValue("InfoTip", "Configure the default MIDI device on this computer.");
				r.SetValue("System.ApplicationName", "GalroVia.MIDIMapper.Configurator");
				r.SetValue("System.ControlPanel.Category", "2");
			}
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + ShellClsid + @"\DefaultIcon")) {
				// In a shell icon location, a minus sign before the number marks a resource
				// identifier in the executable rather than an icon index.
				key.SetValue(null, ConfiguratorPath + ",-" + 32512.ToString());
			}
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + ShellClsid + @"\Shell\Open\Command")) {
				// The command is stored as an expandable string, so environment variables in it
				// would be expanded when read.
				key.SetValue(null, ConfiguratorPath, RegistryValueKind.ExpandString);
			}

			return true;
		} catch (Exception) {
			MessageBox.Show("Error registering to Control Panel, please run this program as administrator.", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			return false;
		}
	}

	internal static bool UnregisterControlPanel() {
		try {
			string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ControlPanel\NameSpace\" + ShellClsid;
			// DeleteSubKeyTree throws when the key is absent, so each key is checked first.
			// Unregistering an entry that is already gone therefore still returns true.
			if (Registry.LocalMachine.OpenSubKey(keyPath) != null) {
				Registry.LocalMachine.DeleteSubKeyTree(keyPath);
			}
			keyPath = @"CLSID\" + ShellClsid;
			if (Registry.ClassesRoot.OpenSubKey(keyPath) != null) {
				Registry.ClassesRoot.DeleteSubKeyTree(keyPath);
			}
			return true;
		} catch (Exception ex) {
			MessageBox.Show("Error unregistering from Control Panel, please run this program as administrator: " + ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			return false;
		}
	}

	/// <summary>
	/// A missing slash is added, so ContainsArgument(args, "CheckUpdates") matches "/checkupdates".
	/// The comparison ignores case and needs an exact whole-argument match.
	/// </summary>
	internal static bool ContainsArgument(string[] args, string argument) {
		if (!argument.StartsWith("/", StringComparison.InvariantCultureIgnoreCase)) {
			argument = "/" + argument;
		}
		foreach (string arg in args) {
			if (arg.Equals(argument, StringComparison.InvariantCultureIgnoreCase)) {
				return true;
			}
		}
		return false;
	}

	internal static RegistrationStatus GetRegistrationStatus() {
		// Before Windows 8 no device check is made and the status is always OK.
		if (!IsWindows8OrLater()) {
			return RegistrationStatus.OK;
		}
		foreach (MidiDevice device in DeviceEnumeration.EnumerateDevices()) {
			if (ProductName.Equals(device.Name, StringComparison.InvariantCultureIgnoreCase)) {
				// The first device whose name matches the product name decides. At ID 0 it is OK,
				// at any other ID it is WrongID, and with no match the result is Unregistered.
				return device.Id == 0 ? RegistrationStatus.OK : RegistrationStatus.WrongID;
			}
		}
		return RegistrationStatus.Unregistered;
	}

	internal static bool InstallDriver() {
		// Below Windows 8 the native export is not called and success is reported, so
		// MIDIMapper.dll is not loaded.
		if (!IsWindows8OrLater()) {
			return true;
		}
		return DriverInstall();
	}

	internal static bool UninstallDriver() {
		if (!IsWindows8OrLater()) {
			return true;
		}
		return DriverUninstall();
	}

	#endregion

	#region PRIVATE

	/// <summary>
	/// CharSet.Auto selects the wide-character GetModuleHandleW on current Windows.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern IntPtr GetModuleHandle(string moduleName);

	/// <summary>
	/// GetProcAddress exists only in an ANSI form, hence Ansi marshalling and ExactSpelling so no A
	/// or W suffix is looked for.
	/// </summary>
	[DllImport("kernel32.dll", BestFitMapping = false, CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress", ExactSpelling = true, SetLastError = true)]
	private static extern IntPtr GetProcAddress(IntPtr moduleHandle, string procName);

	[DllImport("kernel32.dll", EntryPoint = "IsWow64Process", SetLastError = true)]
	private static extern bool IsWow64Process([In] IntPtr processHandle, out bool wow64Process);

	[DllImport("MIDIMapper.dll", CharSet = CharSet.Unicode, EntryPoint = "DriverInstall")]
	private static extern bool DriverInstall();

	[DllImport("MIDIMapper.dll", CharSet = CharSet.Unicode, EntryPoint = "DriverUninstall")]
	private static extern bool DriverUninstall();

	/// <summary>
	/// The command gets a leading slash: RunProxyCommand("GetMIDIDevices") starts the proxy with
	/// "/GetMIDIDevices", and a non-empty arguments string follows after a space. Output is
	/// redirected and read only after the process exits.
	/// </summary>
	private static ProcessResult RunProxyCommand(string command, string arguments = "") {
		try {
			if (File.Exists(ProxyX86Path)) {
				var start = new ProcessStartInfo(ProxyX86Path, '/' + command + (arguments.Length > 0 ? " " + arguments : "")) {
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden,
					RedirectStandardOutput = true,
					UseShellExecute = false,
				};
				using (var p = Process.Start(start)) {
					// The proxy gets 15 seconds. A timeout ends it and yields exit code 255 and empty output.
					if (p.WaitForExit(15000)) {
						return new ProcessResult(p.ExitCode, p.StandardOutput.ReadToEnd().Trim());
					} else {
						p.Kill();
						MessageBox.Show("Proxy " + ProxyX86Path + " did not complete its execution, x86 devices won't be enumerated...", "Error executing proxy", MessageBoxButtons.OK, MessageBoxIcon.Error);
						return new ProcessResult(255, string.Empty);
					}
				}
			}
			MessageBox.Show("Can't find proxy: " + ProxyX86Path, "Error executing proxy", MessageBoxButtons.OK, MessageBoxIcon.Error);
			// This exception is caught below, which shows a second message and yields exit code 255.
			throw new FileNotFoundException("Can't find proxy");
		} catch (Exception ex) {
			// Every failure path, including the missing-file exception thrown above, ends here
			// with a message and exit code 255.
			MessageBox.Show( "Error executing command \"" + command + ' ' + arguments + "\" through x86 proxy: " + ex.Message, "Error executing proxyx86 ", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return new ProcessResult(255, string.Empty);
		}
	}

	#endregion

	#endregion

	#region Enums

	/// <summary>
	/// Result of GetRegistrationStatus: whether the product's MIDI device is present and at device
	/// ID 0.
	/// </summary>
	public enum RegistrationStatus {
		OK,
		Unregistered,
		WrongID,
	}


	#endregion

	#region Nested Types

	/// <summary>
	/// Immutable pair of the proxy's exit code and its trimmed standard output, built only by
	/// RunProxyCommand.
	/// </summary>
	private class ProcessResult {
		#region Properties and Indexers

		#region PUBLIC

		public int ExitCode {
			get {
				return exitCode;
			}
		}

		public string Output {
			get {
				return output;
			}
		}

		#endregion
		#endregion

		#region Constructors

		internal ProcessResult(int exitCode, string output) {
			this.exitCode = exitCode;
			this.output = output;
		}

		#endregion

		#region Instance Fields

		#region PRIVATE

		private readonly int exitCode;
		/// <summary>
		/// The initializer is overwritten by the constructor, which can set output to whatever it
		/// is given.
		/// </summary>
		private readonly string output = "";

		#endregion
		#endregion
	}

	#endregion
}
