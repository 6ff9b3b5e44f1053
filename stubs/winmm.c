/* Stand-in for the Windows MIDI output devices of winmm.dll, built as libwinmm.so: only the two
   functions that DeviceEnumeration calls, over the device file of devices.h. */
#include <stdint.h>
#include "devices.h"

/* The caps record as DeviceEnumeration.DeviceCaps lays it out. */
typedef struct {
	unsigned short ManufacturerId;
	unsigned short ProductId;
	unsigned int DriverVersion;
	char Name[32];
	unsigned short Technology;
	unsigned short VoiceCount;
	unsigned short NoteCount;
	unsigned short ChannelMask;
	unsigned int Support;
} DeviceCaps;

unsigned int midiOutGetNumDevs(void) {
	char names[MAX_DEVICES][NAME_LENGTH];
	return read_devices(names);
}

void midiOutGetDevCaps(uintptr_t deviceId, DeviceCaps *caps, unsigned int size) {
	char names[MAX_DEVICES][NAME_LENGTH];
	if (deviceId < (uintptr_t)read_devices(names) && size >= sizeof(DeviceCaps)) {
		memset(caps, 0, sizeof(DeviceCaps));
		strncpy(caps->Name, names[deviceId], sizeof(caps->Name) - 1);
	}
}
