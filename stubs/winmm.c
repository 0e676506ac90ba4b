/* Stand-in for winmm's MIDI output, for Linux only (not the real Windows library, and no synthesizer):
   it holds just the three functions Audio calls. midiOutOpen always succeeds; each midiOutShortMsg
   appends one line "status data1 data2" (hex) to the file named by WINMM_LOG, or to standard error. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int midiOutOpen(void **handle, unsigned int device, uintptr_t callback, uintptr_t instance, unsigned int flags)
{
    *handle = (void *)1;
    return 0;
}

int midiOutShortMsg(void *handle, unsigned int msg)
{
    const char *path = getenv("WINMM_LOG");
    FILE *f = path && *path ? fopen(path, "a") : stderr;
    if (!f) return 0;
    fprintf(f, "%02x %02x %02x\n", msg & 0xff, (msg >> 8) & 0xff, (msg >> 16) & 0xff);
    if (f != stderr) fclose(f);
    return 0;
}

int midiOutClose(void *handle)
{
    return 0;
}
