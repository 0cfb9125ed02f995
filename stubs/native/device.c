/*
 * Stand-in for the device's host libraries psm_device64.dll, pss_device64.dll and
 * psm_encrypter64.dll: a plain device kept in a folder, not the real device or its USB link.
 *
 * BELRAVEL_DEVICE_DIR names a folder with one subfolder per device (at most eight, sorted by
 * name; a folder that can't be read is an error). Each holds the plain files "name", "guid" (text form) and "online" ("1" or "0").
 * Installed apps are copies of their package under apps/APPID; the launched app is named
 * in the file "running". Error codes are those the C# side names (PssStatus, PsmDevice.Connect).
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define OK 0
#define NO_CONNECTION ((int)0x80010001)
#define INVALID_PACKAGE ((int)0x80010002)
#define INVALID_APP_ID ((int)0x80010003)
#define INVALID_FILEPATH ((int)0x80010004)
#define CANNOT_ACCESS_STORAGE ((int)0x80010005)
#define CONNECT_FAILED ((int)0x8001000C)

#define MAX_DEVICES 8
#define MAX_CONNECTIONS 16
#define PACKAGE_MAGIC "PSMPKG1\n"
#define EDATA_MAGIC "EDATA1\n"

typedef struct {
	unsigned char guid[16];
	int type;
	int online;
	char name[128];
} DeviceInfo;

typedef void (*ConsoleWrite)(const char *message);

static ConsoleWrite console_write;
static char connections[MAX_CONNECTIONS][1024];
static char last_error[256];

static int fail(int code, const char *text, const char *what)
{
	snprintf(last_error, sizeof last_error, "%s: %s", text, what ? what : "");
	return code;
}

static void console(const char *format, const char *a, const char *b)
{
	char line[1024];
	if (!console_write) return;
	snprintf(line, sizeof line, format, a, b);
	console_write(line);
}

static int read_text(const char *dir, const char *file, char *out, size_t size)
{
	char path[1200];
	FILE *f;
	size_t n;
	snprintf(path, sizeof path, "%s/%s", dir, file);
	if (!(f = fopen(path, "rb"))) return 0;
	n = fread(out, 1, size - 1, f);
	fclose(f);
	while (n > 0 && (out[n - 1] == '\n' || out[n - 1] == '\r' || out[n - 1] == ' ')) n--;
	out[n] = 0;
	return 1;
}

static int parse_guid(const char *text, unsigned char *guid)
{
	unsigned int d1, d2, d3, b[8];
	int i;
	if (sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3,
			&b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11) return 0;
	/* .NET's Guid layout: the first three groups little-endian */
	for (i = 0; i < 4; i++) guid[i] = (d1 >> (8 * i)) & 0xff;
	guid[4] = d2 & 0xff; guid[5] = d2 >> 8;
	guid[6] = d3 & 0xff; guid[7] = d3 >> 8;
	for (i = 0; i < 8; i++) guid[8 + i] = b[i];
	return 1;
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
	return strcmp((*a)->d_name, (*b)->d_name);
}

/* Fills the devices from the folder; dirs receives each device's folder. */
static int scan(DeviceInfo *devices, char dirs[][1024])
{
	const char *root = getenv("BELRAVEL_DEVICE_DIR");
	struct dirent **list;
	int n, i, count = 0;
	if (!root) return 0;
	if ((n = scandir(root, &list, NULL, by_name)) < 0) return fail(CANNOT_ACCESS_STORAGE, "cannot read", root);
	for (i = 0; i < n; i++) {
		char dir[1024], text[128];
		DeviceInfo info;
		memset(&info, 0, sizeof info);
		snprintf(dir, sizeof dir, "%s/%s", root, list[i]->d_name);
		if (count < MAX_DEVICES && list[i]->d_name[0] != '.'
				&& read_text(dir, "guid", text, sizeof text) && parse_guid(text, info.guid)) {
			info.type = 1; /* PsVita */
			if (!read_text(dir, "name", info.name, sizeof info.name))
				snprintf(info.name, sizeof info.name, "%s", list[i]->d_name);
			info.online = read_text(dir, "online", text, sizeof text) && text[0] == '1';
			devices[count] = info;
			if (dirs) snprintf(dirs[count], 1024, "%s", dir);
			count++;
		}
		free(list[i]);
	}
	free(list);
	return count;
}

static int list_devices(DeviceInfo *buffer)
{
	return scan(buffer, NULL);
}

static int do_connect(const unsigned char *guid)
{
	DeviceInfo devices[MAX_DEVICES];
	char dirs[MAX_DEVICES][1024];
	int count = scan(devices, dirs), i, h;
	for (i = 0; i < count; i++) {
		if (memcmp(devices[i].guid, guid, 16)) continue;
		if (!devices[i].online) return fail(CONNECT_FAILED, "device offline", devices[i].name);
		for (h = 0; h < MAX_CONNECTIONS; h++)
			if (!connections[h][0]) {
				snprintf(connections[h], sizeof connections[h], "%s", dirs[i]);
				return h;
			}
		return fail(CONNECT_FAILED, "too many connections", devices[i].name);
	}
	return fail(CONNECT_FAILED, "unknown device", NULL);
}

/* The device's folder for a live connection, or NULL when the handle or the device is gone. */
static const char *device_of(int handle)
{
	char online[8];
	if (handle < 0 || handle >= MAX_CONNECTIONS || !connections[handle][0]) return NULL;
	if (!read_text(connections[handle], "online", online, sizeof online) || online[0] != '1') return NULL;
	return connections[handle];
}

static int do_disconnect(int handle)
{
	if (handle < 0 || handle >= MAX_CONNECTIONS || !connections[handle][0])
		return fail(NO_CONNECTION, "not connected", NULL);
	connections[handle][0] = 0;
	return OK;
}

static int copy_file(const char *from, const char *to, const char *magic)
{
	char buf[8192];
	size_t n, m = strlen(magic);
	FILE *in = fopen(from, "rb"), *out;
	if (!in) return fail(INVALID_FILEPATH, "cannot read", from);
	n = fread(buf, 1, m, in);
	if (n != m || memcmp(buf, magic, m)) { fclose(in); return fail(INVALID_PACKAGE, "not a package", from); }
	if (!(out = fopen(to, "wb"))) { fclose(in); return fail(CANNOT_ACCESS_STORAGE, "cannot write", to); }
	do fwrite(buf, 1, n, out); while ((n = fread(buf, 1, sizeof buf, in)) > 0);
	fclose(in);
	fclose(out);
	return OK;
}

static int app_path(const char *dev, const char *app, char *path, size_t size)
{
	if (!app || !*app || strchr(app, '/')) return 0;
	snprintf(path, size, "%s/apps/%s", dev, app);
	return 1;
}

static int do_install(int handle, const char *package, const char *app)
{
	const char *dev = device_of(handle);
	char path[1200];
	if (!dev) return fail(NO_CONNECTION, "not connected", NULL);
	if (!app_path(dev, app, path, sizeof path)) return fail(INVALID_APP_ID, "bad app id", app);
	snprintf(path, sizeof path, "%s/apps", dev);
	mkdir(path, 0755);
	app_path(dev, app, path, sizeof path);
	return copy_file(package, path, PACKAGE_MAGIC);
}

static int do_uninstall(int handle, const char *app)
{
	const char *dev = device_of(handle);
	char path[1200];
	if (!dev) return fail(NO_CONNECTION, "not connected", NULL);
	if (!app_path(dev, app, path, sizeof path) || unlink(path) != 0) return fail(INVALID_APP_ID, "not installed", app);
	return OK;
}

static int do_launch(int handle, const char *app, int debug, int profile, int keepnet, const char *arg)
{
	const char *dev = device_of(handle);
	char path[1200];
	FILE *f;
	if (!dev) return fail(NO_CONNECTION, "not connected", NULL);
	if (!app_path(dev, app, path, sizeof path) || access(path, R_OK) != 0) return fail(INVALID_APP_ID, "not installed", app);
	snprintf(path, sizeof path, "%s/running", dev);
	if (!(f = fopen(path, "w"))) return fail(CANNOT_ACCESS_STORAGE, "cannot write", path);
	fprintf(f, "%s\n%s%s%s\n%s\n", app, debug ? "debug " : "", profile ? "profile " : "", keepnet ? "keepnet" : "", arg ? arg : "");
	fclose(f);
	console("%s started %s\n", app, arg ? arg : "");
	return OK;
}

static int do_kill(int handle)
{
	const char *dev = device_of(handle);
	char path[1200], app[256];
	if (!dev) return fail(NO_CONNECTION, "not connected", NULL);
	if (read_text(dev, "running", app, sizeof app)) {
		app[strcspn(app, "\n")] = 0;
		snprintf(path, sizeof path, "%s/running", dev);
		unlink(path);
		console("%s killed%s\n", app, "");
	}
	return OK;
}

/* The archive: the magic, then per file its relative path, a newline, its size, a newline, its bytes. */
static int pack_dir(FILE *out, const char *root, const char *rel)
{
	char dir[2048], path[2048], name[2048], buf[8192];
	struct dirent **list;
	struct stat st;
	int n, i, result = OK;
	snprintf(dir, sizeof dir, "%s%s%s", root, *rel ? "/" : "", rel);
	if ((n = scandir(dir, &list, NULL, by_name)) < 0) return fail(INVALID_FILEPATH, "cannot read", dir);
	for (i = 0; i < n; i++) {
		if (result == OK && strcmp(list[i]->d_name, ".") && strcmp(list[i]->d_name, "..")) {
			snprintf(name, sizeof name, "%s%s%s", rel, *rel ? "/" : "", list[i]->d_name);
			snprintf(path, sizeof path, "%s/%s", root, name);
			if (stat(path, &st) == 0 && S_ISDIR(st.st_mode)) result = pack_dir(out, root, name);
			else {
				FILE *in = fopen(path, "rb");
				size_t m;
				if (!in) result = fail(INVALID_FILEPATH, "cannot read", path);
				else {
					fprintf(out, "%s\n%lld\n", name, (long long)st.st_size);
					while ((m = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, m, out);
					fclose(in);
				}
			}
		}
		free(list[i]);
	}
	free(list);
	return result;
}

static int create_package(const char *package, const char *dir)
{
	struct stat st;
	FILE *out;
	int result;
	if (!dir || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) return fail(INVALID_FILEPATH, "no folder", dir);
	if (!(out = fopen(package, "wb"))) return fail(CANNOT_ACCESS_STORAGE, "cannot write", package);
	fputs(PACKAGE_MAGIC, out);
	result = pack_dir(out, dir, "");
	fclose(out);
	if (result != OK) unlink(package);
	return result;
}

/* A plain transform, not an encryption: the magic, the install path, then each byte xor-ed with it. */
int belravelPsmEdataEncrypt(const char *in_file, const char *out_file, const char *install_path, int type,
		const char *dev_pkcs12, int dev_pkcs12_size, const char *host_kdbg, int host_kdbg_size)
{
	FILE *in, *out;
	size_t k = 0, key_len = install_path ? strlen(install_path) : 0;
	int c;
	if (!(in = fopen(in_file, "rb"))) return fail(INVALID_FILEPATH, "cannot read", in_file);
	if (!(out = fopen(out_file, "wb"))) { fclose(in); return fail(CANNOT_ACCESS_STORAGE, "cannot write", out_file); }
	fprintf(out, "%s%s\n%d\n", EDATA_MAGIC, install_path ? install_path : "", type);
	while ((c = fgetc(in)) != EOF) fputc(key_len ? c ^ (unsigned char)install_path[k++ % key_len] : c, out);
	fclose(in);
	fclose(out);
	return OK;
}

static int set_console_write(ConsoleWrite callback)
{
	console_write = callback;
	return OK;
}

/* The caller's buffer is a default StringBuilder: at most 16 bytes are written. */
static int get_error_string(char *buffer)
{
	int n = (int)strlen(last_error);
	if (n > 15) n = 15;
	memcpy(buffer, last_error, n);
	buffer[n] = 0;
	return n;
}

#define EXPORTS(prefix) \
	int prefix##ListDevices(DeviceInfo *b) { return list_devices(b); } \
	int prefix##Connect(const unsigned char *g) { return do_connect(g); } \
	int prefix##Disconnect(int h) { return do_disconnect(h); } \
	int prefix##CreatePackage(const char *p, const char *d) { return create_package(p, d); } \
	int prefix##Install(int h, const char *p, const char *a) { return do_install(h, p, a); } \
	int prefix##Uninstall(int h, const char *a) { return do_uninstall(h, a); } \
	int prefix##Launch(int h, const char *a, int d, int p, int k, const char *r) { return do_launch(h, a, d, p, k, r); } \
	int prefix##Kill(int h) { return do_kill(h); } \
	int prefix##SetConsoleWrite(ConsoleWrite c) { return set_console_write(c); } \
	int prefix##GetErrStr(char *b) { return get_error_string(b); }

EXPORTS(belravelPsmDev)
EXPORTS(belravelPssDev)
