/* Stand-in for the product's Windows MIDI driver, MIDIMapper.dll, built as libMIDIMapper.so:
   installing the driver makes the product's device first in the device file of devices.h, so it
   gets ID 0; uninstalling it takes that device out. Each returns nonzero when done and 0 when the
   file cannot be written. */
#include "devices.h"

static const char DeviceName[] = "GalroVia MIDIMapper";

static int write_devices(int install) {
	char names[MAX_DEVICES][NAME_LENGTH];
	int count = read_devices(names), listed = 0, i;
	const char *path = getenv("MIDI_OUT_DEVICES");
	FILE *file;
	for (i = 0; i < count; i++) {
		listed |= strcmp(names[i], DeviceName) == 0;
	}
	if (install && listed) {
		return 1;
	}
	file = path ? fopen(path, "w") : NULL;
	if (!file) {
		return 0;
	}
	if (install) {
		fprintf(file, "%s\n", DeviceName);
	}
	for (i = 0; i < count; i++) {
		if (strcmp(names[i], DeviceName) != 0) {
			fprintf(file, "%s\n", names[i]);
		}
	}
	return fclose(file) == 0;
}

int DriverInstall(void) {
	return write_devices(1);
}

int DriverUninstall(void) {
	return write_devices(0);
}
