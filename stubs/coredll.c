/*
 * Stand-in for the device's coredll.dll registry functions, which no machine here has: Mono
 * loads this library, built as libcoredll.so, for the DllImport("coredll.dll") of
 * src/Registry/Registry.cs. It exports only the functions that Registry.cs calls, with the
 * parameters of its DllImports: strings come as UTF-8, handles are 32 bits.
 *
 * Keys are folders and values files under the folder that the setting COREDLL_REGISTRY names
 * (read on each call; "registry" when unset). The four root handles are the folders
 * HKEY_CLASSES_ROOT, HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE and HKEY_USERS, made when first
 * used. A value's file holds its type (4 bytes) and then its data.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_SYSTEM_RESOURCES 1450

#define ROOT 0x80000000u
#define MAX_OPEN 64

static const char *roots[] = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" };

/* The folder of each open key: handle i + 1 is open_keys[i]. */
static char *open_keys[MAX_OPEN];

static int is_dir(const char *path)
{
	struct stat st;
	return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static int is_file(const char *path)
{
	struct stat st;
	return stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

/* Makes every missing folder on path. */
static void make_path(char *path)
{
	for (char *p = path + 1; ; p++) {
		if (*p == '/' || *p == 0) {
			char c = *p;
			*p = 0;
			mkdir(path, 0777);
			*p = c;
			if (c == 0)
				return;
		}
	}
}

/* Puts the folder of hKey, and below it sub (a key path with backslashes) where given, into path. */
static int key_path(uint32_t hKey, const char *sub, char *path)
{
	if (hKey >= ROOT && hKey < ROOT + 4) {
		const char *dir = getenv("COREDLL_REGISTRY");
		snprintf(path, PATH_MAX, "%s/%s", dir ? dir : "registry", roots[hKey - ROOT]);
		make_path(path);
	}
	else if (hKey >= 1 && hKey <= MAX_OPEN && open_keys[hKey - 1])
		strcpy(path, open_keys[hKey - 1]);
	else
		return ERROR_INVALID_HANDLE;
	if (sub && *sub) {
		char *p = path + strlen(path);
		snprintf(p, PATH_MAX - (p - path), "/%s", sub);
		for (; *p; p++)
			if (*p == '\\')
				*p = '/';
	}
	return 0;
}

/* Puts the file of the value name of hKey into path. */
static int value_path(uint32_t hKey, const char *name, char *path)
{
	if (key_path(hKey, NULL, path))
		return ERROR_INVALID_HANDLE;
	strncat(path, "/", PATH_MAX - strlen(path) - 1);
	strncat(path, name, PATH_MAX - strlen(path) - 1);
	return 0;
}

static int open_handle(const char *path, uint32_t *phkResult)
{
	for (int i = 0; i < MAX_OPEN; i++)
		if (!open_keys[i]) {
			open_keys[i] = strdup(path);
			*phkResult = i + 1;
			return 0;
		}
	return ERROR_NO_SYSTEM_RESOURCES;
}

/*
 * Goes through the subkeys (dirs 1) or the values (dirs 0) of the key at path: returns how many
 * there are, copies the name of the one at index into name, and raises *maxlen to the longest name.
 */
static int scan(const char *path, int dirs, int index, char *name, int *maxlen)
{
	char child[PATH_MAX];
	struct dirent *e;
	int count = 0;
	DIR *d = opendir(path);
	if (!d)
		return 0;
	while ((e = readdir(d))) {
		if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
			continue;
		snprintf(child, sizeof child, "%s/%s", path, e->d_name);
		if (is_dir(child) != dirs)
			continue;
		if (count++ == index)
			strcpy(name, e->d_name);
		if (maxlen && (int)strlen(e->d_name) > *maxlen)
			*maxlen = strlen(e->d_name);
	}
	closedir(d);
	return count;
}

/* The name of the subkey or value at index, with its length in *len, which holds the buffer's size. */
static int enum_name(uint32_t hKey, int index, int dirs, char *name, int *len)
{
	char path[PATH_MAX], found[NAME_MAX + 1];
	if (key_path(hKey, NULL, path))
		return ERROR_INVALID_HANDLE;
	if (scan(path, dirs, index, found, NULL) <= index)
		return ERROR_NO_MORE_ITEMS;
	if ((int)strlen(found) >= *len)
		return ERROR_MORE_DATA;
	strcpy(name, found);
	*len = strlen(found);
	return 0;
}

int RegOpenKeyEx(uint32_t hKey, const char *lpSubKey, int ulOptions, int samDesired, uint32_t *phkResult)
{
	char path[PATH_MAX];
	if (key_path(hKey, lpSubKey, path))
		return ERROR_INVALID_HANDLE;
	if (!is_dir(path))
		return ERROR_FILE_NOT_FOUND;
	return open_handle(path, phkResult);
}

/* Makes every missing key on lpSubKey's path; *lpdwDisposition is 1 when the key is new, 2 when it was there. */
int RegCreateKeyEx(uint32_t hKey, const char *lpSubKey, int lpReserved, const char *lpClass, int dwOptions,
	int samDesired, void *lpSecurityAttributes, uint32_t *phkResult, int *lpdwDisposition)
{
	char path[PATH_MAX];
	if (key_path(hKey, lpSubKey, path))
		return ERROR_INVALID_HANDLE;
	*lpdwDisposition = is_dir(path) ? 2 : 1;
	make_path(path);
	if (!is_dir(path))
		return ERROR_ACCESS_DENIED;
	return open_handle(path, phkResult);
}

int RegCloseKey(uint32_t hKey)
{
	if (hKey >= ROOT && hKey < ROOT + 4)
		return 0;
	if (hKey < 1 || hKey > MAX_OPEN || !open_keys[hKey - 1])
		return ERROR_INVALID_HANDLE;
	free(open_keys[hKey - 1]);
	open_keys[hKey - 1] = NULL;
	return 0;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
	return remove(path);
}

/* Removes the key keyName of hKey and all below it. */
int RegDeleteKey(uint32_t hKey, const char *keyName)
{
	char path[PATH_MAX];
	if (key_path(hKey, keyName, path))
		return ERROR_INVALID_HANDLE;
	if (!is_dir(path))
		return ERROR_FILE_NOT_FOUND;
	return nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) ? ERROR_ACCESS_DENIED : 0;
}

int RegEnumKeyEx(uint32_t hKey, int iIndex, char *sKeyName, int *iKeyNameLen,
	int iReservedZero, uint8_t *sClassName, int iClassNameLenZero, int iFiletimeZero)
{
	return enum_name(hKey, iIndex, 1, sKeyName, iKeyNameLen);
}

int RegEnumValue(uint32_t hKey, int iIndex, char *sValueName, int *iValueNameLen,
	int iReservedZero, int iTypeZero, uint8_t *byData, int iDataLenZero)
{
	return enum_name(hKey, iIndex, 0, sValueName, iValueNameLen);
}

/* Counts the subkeys and values, with their longest names; no class or data length is kept. */
int RegQueryInfoKey(uint32_t hKey, char *lpClass, int *lpcbClass, int reservedZero,
	int *cSubkey, int *iMaxSubkeyLen, int *lpcbMaxSubkeyClassLen, int *cValueNames,
	int *iMaxValueNameLen, int *iMaxValueLen, int securityDescriptorZero, int lastWriteTimeZero)
{
	char path[PATH_MAX];
	if (key_path(hKey, NULL, path))
		return ERROR_INVALID_HANDLE;
	*lpcbClass = *iMaxSubkeyLen = *lpcbMaxSubkeyClassLen = *iMaxValueNameLen = *iMaxValueLen = 0;
	*cSubkey = scan(path, 1, -1, NULL, iMaxSubkeyLen);
	*cValueNames = scan(path, 0, -1, NULL, iMaxValueNameLen);
	return 0;
}

/* A null lpData asks only for the type and the size; an absent value gives 87. */
int RegQueryValueEx(uint32_t hKey, const char *lpValueName, int lpReserved, int *lpType,
	uint8_t *lpData, int *lpcbData)
{
	char path[PATH_MAX];
	uint32_t type = 0;
	int result = 0;
	if (value_path(hKey, lpValueName, path))
		return ERROR_INVALID_HANDLE;
	if (!is_file(path))
		return ERROR_INVALID_PARAMETER;
	FILE *f = fopen(path, "rb");
	if (!f)
		return ERROR_ACCESS_DENIED;
	fread(&type, sizeof type, 1, f);
	fseek(f, 0, SEEK_END);
	int size = ftell(f) - (long)sizeof type;
	fseek(f, sizeof type, SEEK_SET);
	*lpType = type;
	if (lpData) {
		if (size > *lpcbData)
			result = ERROR_MORE_DATA;
		else
			fread(lpData, 1, size, f);
	}
	*lpcbData = size;
	fclose(f);
	return result;
}

int RegSetValueExW(uint32_t hKey, const char *lpValueName, int lpReserved, int lpType,
	const uint8_t *lpData, int lpcbData)
{
	char path[PATH_MAX];
	uint32_t type = lpType;
	if (value_path(hKey, lpValueName, path))
		return ERROR_INVALID_HANDLE;
	FILE *f = fopen(path, "wb");
	if (!f)
		return ERROR_ACCESS_DENIED;
	fwrite(&type, sizeof type, 1, f);
	fwrite(lpData, 1, lpcbData, f);
	fclose(f);
	return 0;
}

/* An absent value gives 87. */
int RegDeleteValue(uint32_t hKey, const char *valueName)
{
	char path[PATH_MAX];
	if (value_path(hKey, valueName, path))
		return ERROR_INVALID_HANDLE;
	if (!is_file(path))
		return ERROR_INVALID_PARAMETER;
	return remove(path) ? ERROR_ACCESS_DENIED : 0;
}
