/*
 * Tests of MidiMapperSetup that steer it through files, environment variables and static fields.
 * UseDevices writes device names to a temp file and points MIDI_OUT_DEVICES at it. UseProxy writes
 * a shell script, sets it as ProxyX86Path by reflection and clears the cached device list.
 * Environment variables and static fields are shared by the whole process, so each test sets its
 * own devices before calling. The last test starts the assembly in a separate mono process and
 * checks the exit codes and the registry folders it leaves behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class MidiMapperSetupTests {
	/// <summary>
	/// Read once when the class loads; when it is false, every registration assertion expects OK.
	/// </summary>
	private static readonly bool Windows8 = MidiMapperSetup.IsWindows8OrLater();

	private static string TempPath(string name) {
		// A new GUID folder for each call keeps files from different tests and runs apart.
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(folder);
		return Path.Combine(folder, name);
	}

	/// <summary>Points the device stand-in at a file of these names.</summary>
	private static string UseDevices(params string[] names) {
		string path = TempPath("devices.txt");
		File.WriteAllLines(path, names);
		Environment.SetEnvironmentVariable("MIDI_OUT_DEVICES", path);
		return path;
	}

	/// <summary>Empties GetDevices' cache and puts a script in the proxy's place.</summary>
	private static void UseProxy(string script) {
		string path = TempPath("proxy.sh");
		File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
		// The script must be executable to run in the proxy's place, and WaitForExit makes chmod
		// finish first.
		Process.Start("chmod", "+x " + path).WaitForExit();
		const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
		typeof(MidiMapperSetup).GetField("ProxyX86Path", Static).SetValue(null, path);
		typeof(MidiMapperSetup).GetField("devices", Static).SetValue(null, null);
	}

	[Fact]
	public void GetDevicesJoinsNativeAndProxyDevicesByName() {
		UseDevices("Synth A", "Synth B");
		UseProxy("echo '0:Synth A'; echo '3:USB MIDI: Port 1'");
		// Synth A comes from both sources, so it keeps native id 0 and gets both flags. Synth B is
		// only native, with id 1 and x64. The port is only from the proxy, with its printed id 3
		// and x86.
		Assert.Equal(new[] { "0 Synth A x86x64", "1 Synth B x64", "3 USB MIDI: Port 1 x86" },
			MidiMapperSetup.GetDevices().Select(d => d.Id + " " + d.Name + " " + d.Architecture));
	}

	[Fact]
	public void GetDevicesKeepsNativeDevicesWhenProxyFails() {
		UseDevices("Synth A");
		// The proxy prints a device and then exits with 1, and the expected list holds only the
		// native device.
		UseProxy("echo '0:Synth X'; exit 1");
		Assert.Equal(new[] { "Synth A" }, MidiMapperSetup.GetDevices().Select(d => d.Name));
	}

	[Fact]
	public void ContainsArgumentAddsSlashAndIgnoresCase() {
		Assert.True(MidiMapperSetup.ContainsArgument(new[] { "/REGISTER" }, "register"));
		Assert.True(MidiMapperSetup.ContainsArgument(new[] { "/x", "/register" }, "/Register"));
		// Neither argument matches: the first is a different word and the second has no slash.
		Assert.False(MidiMapperSetup.ContainsArgument(new[] { "/unregister", "register" }, "register"));
	}

	[Theory]
	[InlineData("Synth A", "Unregistered")]
	[InlineData("Synth A|GalroVia MIDIMapper", "WrongID")]
	[InlineData("galrovia midimapper|Synth A", "OK")]
	public void GetRegistrationStatusWantsProductDeviceAtIdZero(string devices, string expected) {
		// '|' splits a row into ordered names. Per the rows, OK needs the product name first, at
		// id 0, in any letter case, and WrongID is expected when it comes later.
		UseDevices(devices.Split('|'));
		Assert.Equal(Windows8 ? expected : "OK", MidiMapperSetup.GetRegistrationStatus().ToString());
	}

	[Fact]
	public void InstallDriverRegistersAndUninstallDriverUnregisters() {
		UseDevices("Synth A");
		Assert.True(MidiMapperSetup.InstallDriver());
		Assert.Equal(MidiMapperSetup.RegistrationStatus.OK, MidiMapperSetup.GetRegistrationStatus());
		Assert.True(MidiMapperSetup.UninstallDriver());
		Assert.Equal(Windows8 ? MidiMapperSetup.RegistrationStatus.Unregistered : MidiMapperSetup.RegistrationStatus.OK, MidiMapperSetup.GetRegistrationStatus());
	}

	[Fact]
	public void RegisterThenUnregisterAsTheInstallerDoes() {
		string devices = UseDevices("Synth A");
		string registry = Path.GetDirectoryName(TempPath("registry"));
		string home = Path.GetDirectoryName(TempPath("home"));
		// Registry keys are expected as folders under MONO_REGISTRY_PATH, with the path and CLSID
		// lowercased.
		string nameSpaceKey = Path.Combine(registry, "LocalMachine/software/microsoft/windows/currentversion/explorer/controlpanel/namespace", MidiMapperSetup.ShellClsid.ToLowerInvariant());
		string clsidKey = Path.Combine(registry, "ClassesRoot/clsid", MidiMapperSetup.ShellClsid.ToLowerInvariant());
		Func<string, int> run = argument => {
			var start = new ProcessStartInfo("mono", "\"" + typeof(MidiMapperSetup).Assembly.Location + "\" " + argument) { UseShellExecute = false };
			// The child gets no DISPLAY, and HOME and the registry point into fresh temp folders,
			// so its registry writes land there.
			start.EnvironmentVariables.Remove("DISPLAY");
			start.EnvironmentVariables["HOME"] = home;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			Process process = Process.Start(start);
			process.WaitForExit();
			return process.ExitCode;
		};

		Assert.Equal(0, run("/register"));
		Assert.True(Directory.Exists(nameSpaceKey));
		Assert.True(File.Exists(Path.Combine(clsidKey, "defaulticon/values.xml")));
		Assert.Equal(Windows8, File.ReadAllLines(devices).Contains(MidiMapperSetup.ProductName));

		Assert.Equal(0, run("/unregister"));
		Assert.False(Directory.Exists(nameSpaceKey));
		Assert.False(Directory.Exists(clsidKey));
		Assert.Equal(new[] { "Synth A" }, File.ReadAllLines(devices));
		// A second /unregister, with nothing left to remove, must still exit with 0.
		Assert.Equal(0, run("/unregister"));
	}
}
