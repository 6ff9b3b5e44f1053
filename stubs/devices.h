/* Part of the stand-ins for winmm.dll and MIDIMapper.dll: the MIDI output devices of this machine
   are the lines of the plain text file that the environment variable MIDI_OUT_DEVICES names, one
   device name a line, the line's place giving the device ID (the first line is ID 0). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_DEVICES 64
#define NAME_LENGTH 256

static int read_devices(char names[MAX_DEVICES][NAME_LENGTH]) {
	const char *path = getenv("MIDI_OUT_DEVICES");
	FILE *file = path ? fopen(path, "r") : NULL;
	int count = 0;
	if (!file) {
		return 0;
	}
	while (count < MAX_DEVICES && fgets(names[count], NAME_LENGTH, file)) {
		names[count][strcspn(names[count], "\r\n")] = '\0';
		count++;
	}
	fclose(file);
	return count;
}
