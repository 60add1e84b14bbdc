/* Stand-in for kernel32's loader calls (LoadLibrary, GetProcAddress), over dlopen and dlsym,
   built as libkernel32.so beside the program so that Mono finds it. A Windows path's
   backslashes are read as slashes. */
#include <dlfcn.h>
#include <stdio.h>

void *LoadLibrary(const char *path)
{
	char buf[4096];
	int i;
	for (i = 0; path[i] != '\0' && i < (int)sizeof(buf) - 1; i++)
		buf[i] = path[i] == '\\' ? '/' : path[i];
	buf[i] = '\0';
	return dlopen(buf, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
	return dlsym(module, name);
}
