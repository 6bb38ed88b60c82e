/* Stand-in for Windows' winmm.dll, which Linux lacks: PlaySound plays nothing, it prints the
   name of the file it was given and reports success. Built as libwinmm.so beside Monitor.exe. */
#include <stdio.h>

int PlaySound(const char *sound, void *module, unsigned flags)
{
	printf("PlaySound: %s\n", sound);
	fflush(stdout);
	return 1;
}
