/* Stand-in for companytec.dll, the Companytec pump concentrator's DLL (the concentrator is a
   device). C_OpenSocket records the address; C_ReadTotalsVolume answers from the totals file
   named by the setting COMPANYTEC_TOTALS (totals.txt when unset), one "nozzle volume" a line.
   Errors are negative: -1 no address, -2 not open, -3 no totals file, -4 unknown nozzle. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char address[256];

int C_OpenSocket(const char *ip)
{
	if (ip == NULL || ip[0] == '\0')
		return -1;
	snprintf(address, sizeof(address), "%s", ip);
	return 0;
}

int C_ReadTotalsVolume(const char *nozzle)
{
	const char *name = getenv("COMPANYTEC_TOTALS");
	char line[256], id[64];
	int volume, found = -4;
	FILE *f;
	if (address[0] == '\0')
		return -2;
	f = fopen(name != NULL ? name : "totals.txt", "r");
	if (f == NULL)
		return -3;
	while (found < 0 && fgets(line, sizeof(line), f) != NULL)
		if (sscanf(line, "%63s %d", id, &volume) == 2 && strcmp(id, nozzle) == 0)
			found = volume;
	fclose(f);
	return found;
}

int C_CloseSocket(void)
{
	address[0] = '\0';
	return 0;
}
