/*
 * Stand-in for the joystick driver's DLLs (vJoyInterface.dll and vJoyInstall.dll) where there is
 * no driver: it drives no device, and only keeps which devices the driver has loaded. When it
 * loads, and on the refresh call for a device, that device is loaded if the registry stand-in's
 * folder (VJOYCONF_REGISTRY, "registry" when unset) holds a descriptor for it, and dropped
 * otherwise.
 */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define DEVICES 16
#define VJD_FREE 1
#define VJD_MISSING 3

static int loaded[DEVICES + 1];

void refresh_vjoy_specific(unsigned short id)
{
	const char *root = getenv("VJOYCONF_REGISTRY");
	char path[4096];
	if (id < 1 || id > DEVICES)
		return;
	snprintf(path, sizeof path, "%s/HKEY_LOCAL_MACHINE/SYSTEM/CurrentControlSet/services/vjoy/Parameters/Device%02d/HidReportDescriptor", root ? root : "registry", id);
	loaded[id] = access(path, F_OK) == 0;
}

__attribute__((constructor)) static void load_devices(void)
{
	for (unsigned short id = 1; id <= DEVICES; id++)
		refresh_vjoy_specific(id);
}

short GetvJoyVersion(void)
{
	return 0x0100;
}

int GetVJDStatus(unsigned int id)
{
	return id >= 1 && id <= DEVICES && loaded[id] ? VJD_FREE : VJD_MISSING;
}
