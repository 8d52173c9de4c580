/* Stand-in for the game engine's library Unitsync.dll (the engine is not here).
 * Mods: every file in the folder "mods" of the working folder is a mod: its first line is the
 * mod's name, each further line one of its units. Unit sync: a unit list is the unit names
 * joined by ','. The host (Init as server) keeps every joiner's list; a joiner's diff names the
 * joiner's units that the host or another joiner lacks, and the host disables its own units that
 * a joiner lacks. Returned strings are malloc'd: Mono frees them. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAXMODS 64
#define MAXUNITS 512
#define MAXCLIENTS 64

static char *modNames[MAXMODS], *modFiles[MAXMODS];
static int modCount;
static char *units[MAXUNITS];
static int disabled[MAXUNITS], unitCount;
static struct { int id; char *list; } clients[MAXCLIENTS];
static int clientCount;

static int compare(const void *a, const void *b)
{
	return strcmp(*(char *const *)a, *(char *const *)b);
}

static char *readLine(FILE *f)
{
	char line[256];
	if (!fgets(line, sizeof line, f))
		return NULL;
	line[strcspn(line, "\r\n")] = 0;
	return strdup(line);
}

/* Whether a ','-joined list holds the name. */
static int inList(const char *list, const char *name)
{
	size_t n = strlen(name);
	for (const char *p = list; p && *p; p = strchr(p, ',') ? strchr(p, ',') + 1 : NULL)
		if (!strncmp(p, name, n) && (p[n] == ',' || p[n] == 0))
			return 1;
	return 0;
}

static char *join(int (*keep)(int, int), int arg)
{
	char *s = calloc(1, unitCount * 64 + 1);
	for (int i = 0; i < unitCount; i++)
		if (keep(i, arg)) {
			if (*s)
				strcat(s, ",");
			strcat(s, units[i]);
		}
	return s;
}

int InitArchiveScanner(void)
{
	char *files[MAXMODS];
	int n = 0;
	DIR *d = opendir("mods");
	struct dirent *e;
	while (d && (e = readdir(d)) && n < MAXMODS)
		if (e->d_name[0] != '.') {
			files[n] = malloc(strlen(e->d_name) + 6);
			sprintf(files[n++], "mods/%s", e->d_name);
		}
	if (d)
		closedir(d);
	qsort(files, n, sizeof *files, compare);
	modCount = 0;
	for (int i = 0; i < n; i++) {
		FILE *f = fopen(files[i], "r");
		char *name = f ? readLine(f) : NULL;
		if (f)
			fclose(f);
		if (name) {
			modNames[modCount] = name;
			modFiles[modCount++] = files[i];
		}
	}
	return modCount;
}

int GetPrimaryModCount(void) { return modCount; }

char *GetPrimaryModName(int index)
{
	return strdup(index >= 0 && index < modCount ? modNames[index] : "");
}

char *GetPrimaryModArchive(int index)
{
	return strdup(index >= 0 && index < modCount ? modFiles[index] : "");
}

int GetPrimaryModIndex(const char *name)
{
	for (int i = 0; i < modCount; i++)
		if (!strcmp(modNames[i], name))
			return i;
	return -1;
}

/* Takes the units of the mod in the archive. */
void AddAllArchives(const char *root)
{
	FILE *f = fopen(root, "r");
	char *line;
	if (!f)
		return;
	free(readLine(f));
	while ((line = readLine(f)) && unitCount < MAXUNITS)
		if (*line)
			units[unitCount++] = line;
		else
			free(line);
	fclose(f);
}

void UnInit(void)
{
	for (int i = 0; i < unitCount; i++)
		free(units[i]);
	for (int i = 0; i < clientCount; i++)
		free(clients[i].list);
	unitCount = clientCount = 0;
	memset(disabled, 0, sizeof disabled);
}

int Init(int isServer, int id)
{
	UnInit();
	return 1;
}

int ProcessUnits(void) { return 0; }

static int always(int i, int arg) { return 1; }

char *GetCurrentList(void) { return join(always, 0); }

/* The host disables its units that some joiner lacks. */
static void hostDisable(void)
{
	for (int i = 0; i < unitCount; i++) {
		disabled[i] = 0;
		for (int c = 0; c < clientCount; c++)
			if (!inList(clients[c].list, units[i]))
				disabled[i] = 1;
	}
}

int AddClient(int id, const char *list)
{
	if (clientCount == MAXCLIENTS)
		return 0;
	clients[clientCount].id = id;
	clients[clientCount++].list = strdup(list);
	hostDisable();
	return 1;
}

int RemoveClient(int id)
{
	for (int c = 0; c < clientCount; c++)
		if (clients[c].id == id) {
			free(clients[c].list);
			clients[c] = clients[--clientCount];
			hostDisable();
			return 1;
		}
	return 0;
}

char *GetClientDiff(int id)
{
	const char *list = NULL;
	for (int c = 0; c < clientCount; c++)
		if (clients[c].id == id)
			list = clients[c].list;
	char *diff = calloc(1, list ? strlen(list) + 1 : 1);
	char *copy = strdup(list ? list : "");
	for (char *u = strtok(copy, ","); u; u = strtok(NULL, ",")) {
		int everyone = 0;
		for (int i = 0; i < unitCount; i++)
			everyone |= !strcmp(units[i], u);
		for (int c = 0; c < clientCount; c++)
			everyone &= inList(clients[c].list, u);
		if (!everyone) {
			if (*diff)
				strcat(diff, ",");
			strcat(diff, u);
		}
	}
	free(copy);
	return diff;
}

void InstallClientDiff(const char *diff)
{
	for (int i = 0; i < unitCount; i++)
		disabled[i] = inList(diff, units[i]);
}

int GetUnitCount(void) { return unitCount; }

char *GetUnitName(int unit)
{
	return strdup(unit >= 0 && unit < unitCount ? units[unit] : "");
}

int IsUnitDisabled(int unit)
{
	return unit >= 0 && unit < unitCount && disabled[unit];
}
