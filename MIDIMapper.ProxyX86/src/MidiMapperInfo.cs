/*
 * Holds constant product identity strings: a display name, an application key and two web
 * addresses.
 */
using System.Resources;
using System.Windows.Forms;

internal class MidiMapperInfo {
	public const string ProductName = "GalroVia MIDIMapper";
	public const string ProductUrl = "https://product.example/midimapper";
	public const string AppKey = "midimapper";
	public const string UpdateUrl = "https://product.example/checkupdates";
}
