/*
 * Stand-in for the Windows registry (ADVAPI32.dll) where there is none: the five calls that the
 * program imports, and only what they need. Keys are folders below the folder that the environment
 * setting VJOYCONF_REGISTRY names ("registry" when unset), HKEY_LOCAL_MACHINE a folder of that name
 * there; a value is a file holding its four-byte type and then its bytes. A key handle is the
 * key's folder path.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

#define HKEY_LOCAL_MACHINE ((char *)(intptr_t)(int32_t)0x80000002)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5

/* A new buffer with the folder of key and, where name is given, the UTF-16 name below it. */
static char *key_path(char *key, const uint16_t *name)
{
	const char *root = getenv("VJOYCONF_REGISTRY");
	char *path = malloc(4096);
	int n;
	if (key == HKEY_LOCAL_MACHINE)
		n = snprintf(path, 4000, "%s/HKEY_LOCAL_MACHINE", root ? root : "registry");
	else
		n = snprintf(path, 4000, "%s", key);
	if (name)
	{
		path[n++] = '/';
		for (; *name && n < 4095; name++)
			path[n++] = *name == '\\' ? '/' : (char)*name;
	}
	path[n] = 0;
	return path;
}

static int is_folder(const char *path)
{
	struct stat s;
	return stat(path, &s) == 0 && S_ISDIR(s.st_mode);
}

int RegCreateKeyW(char *key, const uint16_t *name, char **result)
{
	char *path = key_path(key, name);
	for (char *p = path + 1; *p; p++)
	{
		if (*p == '/')
		{
			*p = 0;
			mkdir(path, 0755);
			*p = '/';
		}
	}
	mkdir(path, 0755);
	if (!is_folder(path))
	{
		free(path);
		return ERROR_ACCESS_DENIED;
	}
	*result = path;
	return 0;
}

int RegOpenKeyExW(char *key, const uint16_t *name, uint32_t options, uint32_t access, char **result)
{
	char *path = key_path(key, name);
	if (!is_folder(path))
	{
		free(path);
		return ERROR_FILE_NOT_FOUND;
	}
	*result = path;
	return 0;
}

int RegSetValueExW(char *key, const uint16_t *name, uint32_t reserved, uint32_t type, const void *data, uint32_t size)
{
	char *path = key_path(key, name);
	FILE *file = fopen(path, "wb");
	free(path);
	if (!file)
		return ERROR_ACCESS_DENIED;
	fwrite(&type, 4, 1, file);
	fwrite(data, 1, size, file);
	fclose(file);
	return 0;
}

int RegCloseKey(char *key)
{
	if (key != HKEY_LOCAL_MACHINE)
		free(key);
	return 0;
}

int RegDeleteKeyW(char *key, const uint16_t *name)
{
	char *path = key_path(key, name);
	DIR *folder = opendir(path);
	struct dirent *entry;
	char value[8192];
	int result = ERROR_FILE_NOT_FOUND;
	if (folder)
	{
		while ((entry = readdir(folder)))
		{
			snprintf(value, sizeof value, "%s/%s", path, entry->d_name);
			if (!is_folder(value))
				unlink(value);
		}
		closedir(folder);
		result = rmdir(path) == 0 ? 0 : ERROR_ACCESS_DENIED;
	}
	free(path);
	return result;
}
