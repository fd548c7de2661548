/*
 * Replacement for the Windows INI functions of kernel32.dll (GetPrivateProfileString(A),
 * WritePrivateProfileString), which Linux lacks. They work on real files with the Windows rules:
 * sections and keys match without regard to case, names and values are trimmed, a value in
 * matching quotes loses them, a miss gives the default, the result is cut to the buffer, a null
 * key deletes a section and a null value a key. Windows paths are mapped as Mono does for managed
 * code: '\' becomes '/', and a drive letter ("C:") is dropped. Text is UTF-8, as Mono passes it.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint32_t DWORD;

/* One call at a time, as Windows serialises them: a write rewrites the whole file. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static char *map_path(const char *windows)
{
	const char *p = windows;
	if (isalpha((unsigned char)p[0]) && p[1] == ':')
		p += 2;
	char *path = strdup(p);
	for (char *c = path; *c; ++c)
		if (*c == '\\')
			*c = '/';
	return path;
}

static char *trim(char *text)
{
	while (isspace((unsigned char)*text))
		++text;
	size_t n = strlen(text);
	while (n > 0 && isspace((unsigned char)text[n - 1]))
		text[--n] = 0;
	return text;
}

/* The file as lines, without their line ends; NULL when it can't be read. */
static char **read_lines(const char *path, size_t *count)
{
	FILE *file = fopen(path, "rb");
	*count = 0;
	if (!file)
		return NULL;
	char **lines = NULL;
	size_t capacity = 0;
	char *line = NULL;
	size_t size = 0;
	ssize_t length;
	while ((length = getline(&line, &size, file)) >= 0) {
		while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r'))
			line[--length] = 0;
		if (*count == capacity) {
			capacity = capacity ? capacity * 2 : 16;
			lines = realloc(lines, capacity * sizeof(char *));
		}
		lines[(*count)++] = strdup(line);
	}
	free(line);
	fclose(file);
	return lines ? lines : calloc(1, sizeof(char *));
}

static void free_lines(char **lines, size_t count)
{
	for (size_t i = 0; i < count; ++i)
		free(lines[i]);
	free(lines);
}

/* Whether line is the header of section. */
static int is_section(const char *line, const char *section)
{
	char *copy = strdup(line);
	char *text = trim(copy);
	int match = 0;
	if (text[0] == '[') {
		char *end = strchr(text, ']');
		if (end) {
			*end = 0;
			match = !section || strcasecmp(trim(text + 1), section) == 0;
		}
	}
	free(copy);
	return match;
}

/* The value of key when line sets it (a pointer into copy), else NULL. */
static char *key_value(const char *line, const char *key, char **copy)
{
	*copy = strdup(line);
	char *equals = strchr(*copy, '=');
	if (!equals)
		return NULL;
	*equals = 0;
	if (strcasecmp(trim(*copy), key) != 0)
		return NULL;
	char *value = trim(equals + 1);
	size_t n = strlen(value);
	if (n >= 2 && (value[0] == '"' || value[0] == '\'') && value[n - 1] == value[0]) {
		value[n - 1] = 0;
		++value;
	}
	return value;
}

static DWORD copy_out(const char *text, char *buffer, DWORD size)
{
	if (!buffer || size == 0)
		return 0;
	size_t n = strlen(text);
	if (n > size - 1)
		n = size - 1;
	memcpy(buffer, text, n);
	buffer[n] = 0;
	return (DWORD)n;
}

static DWORD read_value(const char *section, const char *key, const char *fallback, char *buffer, DWORD size,
	const char *file)
{
	char *path = map_path(file ? file : "win.ini");
	size_t count;
	char **lines = read_lines(path, &count);
	free(path);
	const char *found = NULL;
	char *copy = NULL;
	int inside = 0;
	for (size_t i = 0; lines && section && key && i < count && !found; ++i) {
		char *text = trim(lines[i]);
		if (text[0] == '[') {
			inside = is_section(text, section);
			continue;
		}
		if (!inside)
			continue;
		free(copy);
		found = key_value(text, key, &copy);
	}
	DWORD written;
	if (found) {
		written = copy_out(found, buffer, size);
	} else {
		char *fallback_copy = strdup(fallback ? fallback : "");
		written = copy_out(trim(fallback_copy), buffer, size);
		free(fallback_copy);
	}
	free(copy);
	free_lines(lines, count);
	return written;
}

DWORD GetPrivateProfileStringA(const char *section, const char *key, const char *fallback, char *buffer, DWORD size,
	const char *file)
{
	pthread_mutex_lock(&lock);
	DWORD written = read_value(section, key, fallback, buffer, size, file);
	pthread_mutex_unlock(&lock);
	return written;
}

DWORD GetPrivateProfileString(const char *section, const char *key, const char *fallback, char *buffer, DWORD size,
	const char *file)
{
	return GetPrivateProfileStringA(section, key, fallback, buffer, size, file);
}

static int write_value(const char *section, const char *key, const char *value, const char *file)
{
	if (!section || !file)
		return 0;
	char *path = map_path(file);
	size_t count;
	char **lines = read_lines(path, &count);
	if (!lines)
		lines = calloc(1, sizeof(char *));
	FILE *out = fopen(path, "wb");
	free(path);
	if (!out) {
		free_lines(lines, count);
		return 0;
	}
	int inside = 0, seen = 0, done = 0;
	for (size_t i = 0; i < count; ++i) {
		char *text = trim(lines[i]);
		int header = text[0] == '[' && strchr(text, ']');
		if (header) {
			/* Leaving the section without having met the key: it goes at the section's end. */
			if (inside && !done && key && value) {
				fprintf(out, "%s=%s\r\n", key, value);
				done = 1;
			}
			inside = is_section(text, section);
			seen |= inside;
			if (inside && !key)
				continue;
		} else if (inside) {
			char *copy;
			char *current = key ? key_value(text, key, &copy) : NULL;
			if (key)
				free(copy);
			if (!key)
				continue;
			if (current) {
				if (value && !done)
					fprintf(out, "%s=%s\r\n", key, value);
				done = 1;
				continue;
			}
		}
		fprintf(out, "%s\r\n", lines[i]);
	}
	if (key && value && !done) {
		if (!seen)
			fprintf(out, "[%s]\r\n", section);
		fprintf(out, "%s=%s\r\n", key, value);
	}
	fclose(out);
	free_lines(lines, count);
	return 1;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
	pthread_mutex_lock(&lock);
	int written = write_value(section, key, value, file);
	pthread_mutex_unlock(&lock);
	return written;
}
