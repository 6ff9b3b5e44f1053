using System;
using System.Windows.Forms;

internal static class MidiMapperConfigurator {
	#region Static Methods

	#region PRIVATE

	/// <summary>
	/// /register and /unregister run without a window and exit with 0 when both of their steps
	/// succeed, else 1. Without them the main window opens.
	/// </summary>
	[STAThread]
	private static int Main(string[] args) {
		if (MidiMapperSetup.ContainsArgument(args, "register")) {
			return MidiMapperSetup.InstallDriver() & MidiMapperSetup.RegisterControlPanel() ? 0 : 1;
		}
		if (MidiMapperSetup.ContainsArgument(args, "unregister")) {
			return MidiMapperSetup.UnregisterControlPanel() & MidiMapperSetup.UninstallDriver() ? 0 : 1;
		}
		Application.EnableVisualStyles();
		Application.Run(CreateMainWindow());
		return 0;
	}

	/// <summary>
	/// Configures the default MIDI device: the devices by name, the saved one selected, a button
	/// that saves the selected one, and the driver's status.
	/// </summary>
	private static Form CreateMainWindow() {
		MidiDeviceList devices = MidiMapperSetup.GetDevices();
		string savedName = MidiMapperSetup.GetSavedMapperName();

		ListBox deviceList = new ListBox { Dock = DockStyle.Fill };
		deviceList.Items.AddRange(devices.ToArray());
		deviceList.SelectedIndex = devices.FindIndex(d => d.Name == savedName);

		Button saveButton = new Button { Text = "Set as default", Dock = DockStyle.Bottom };
		saveButton.Click += delegate {
			if (deviceList.SelectedItem != null) {
				MidiMapperSetup.SaveMapperName(((MidiDevice)deviceList.SelectedItem).Name);
			}
		};

		Label statusLabel = new Label { Text = "Driver status: " + MidiMapperSetup.GetRegistrationStatus(), Dock = DockStyle.Top };

		Form window = new Form { Text = MidiMapperSetup.ProductName };
		window.Controls.AddRange(new Control[] { deviceList, saveButton, statusLabel });
		return window;
	}

	#endregion

	#endregion
}
