/*
 * Stand-in for Windows' Kernel32.dll on machines that lack it: only the two private-profile
 * calls that src/Program.cs makes, doing the real INI work. src/App.config maps "Kernel32.dll"
 * to the library built from this file (libkernel32stub.so beside the executable).
 * Section and key names match without regard to case; a backslash in a file name is a path
 * separator, as on Windows; lines that are added end in "\r\n", as on Windows.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINE 65536

/* The file's lines, each with its own line ending. */
typedef struct
{
    char **lines;
    int count;
} Profile;

/* Where a key stands: its line, else the line before which it is to be added (-1: no section). */
typedef struct
{
    int key_line;
    int insert_before;
} Place;

static FILE *open_profile(const char *file, const char *mode)
{
    char path[4096];
    size_t i;
    for (i = 0; file[i] != '\0' && i + 1 < sizeof path; i++)
        path[i] = file[i] == '\\' ? '/' : file[i];
    path[i] = '\0';
    return fopen(path, mode);
}

static int add_line(Profile *profile, int at, const char *text)
{
    char **grown = realloc(profile->lines, (profile->count + 1) * sizeof(char *));
    char *copy = malloc(strlen(text) + 1);
    if (grown == NULL || copy == NULL)
    {
        free(copy);
        if (grown != NULL)
            profile->lines = grown;
        return 0;
    }
    profile->lines = grown;
    memmove(grown + at + 1, grown + at, (profile->count - at) * sizeof(char *));
    grown[at] = strcpy(copy, text);
    profile->count++;
    return 1;
}

static void load(Profile *profile, const char *file)
{
    char line[MAX_LINE];
    FILE *f = open_profile(file, "r");
    profile->lines = NULL;
    profile->count = 0;
    if (f == NULL)
        return;
    while (fgets(line, sizeof line, f) != NULL)
        add_line(profile, profile->count, line);
    fclose(f);
}

static void release(Profile *profile)
{
    int i;
    for (i = 0; i < profile->count; i++)
        free(profile->lines[i]);
    free(profile->lines);
}

/* Copies the line without the white space at its ends into out. */
static char *trimmed(const char *line, char *out)
{
    size_t length;
    while (isspace((unsigned char)*line))
        line++;
    length = strlen(line);
    while (length > 0 && isspace((unsigned char)line[length - 1]))
        length--;
    memmove(out, line, length);
    out[length] = '\0';
    return out;
}

/* The value when the line is "key=value" for this key, else NULL; out holds the trimmed line. */
static char *value_of(const char *line, const char *key, char *out)
{
    char name[MAX_LINE];
    char *equals = strchr(trimmed(line, out), '=');
    if (equals == NULL)
        return NULL;
    *equals = '\0';
    if (strcasecmp(trimmed(out, name), key) != 0)
        return NULL;
    return trimmed(equals + 1, out);
}

static Place find(const Profile *profile, const char *section, const char *key)
{
    char text[MAX_LINE];
    Place place = {-1, -1};
    int in_section = 0, i;
    for (i = 0; i < profile->count; i++)
    {
        trimmed(profile->lines[i], text);
        if (text[0] == '[' && strchr(text, ']') != NULL)
        {
            *strchr(text, ']') = '\0';
            in_section = strcasecmp(trimmed(text + 1, text), section) == 0;
            if (in_section && place.insert_before < 0)
                place.insert_before = i + 1;
        }
        else if (in_section && value_of(profile->lines[i], key, text) != NULL)
        {
            place.key_line = i;
            return place;
        }
        else if (in_section && text[0] != '\0')
        {
            place.insert_before = i + 1;
        }
    }
    return place;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *buffer, int size, const char *file)
{
    char text[MAX_LINE];
    const char *value = def != NULL ? def : "";
    size_t length;
    Profile profile;
    Place place;
    if (buffer == NULL || size <= 0)
        return 0;
    load(&profile, file);
    place = find(&profile, section, key);
    if (place.key_line >= 0)
        value = value_of(profile.lines[place.key_line], key, text);
    length = strlen(value);
    if (length > (size_t)size - 1)
        length = (size_t)size - 1;
    memcpy(buffer, value, length);
    buffer[length] = '\0';
    release(&profile);
    return (unsigned int)length;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value,
                              const char *file)
{
    char *line = malloc(strlen(section) + strlen(key) + strlen(value) + 8);
    int ok = line != NULL, i;
    Profile profile;
    Place place;
    FILE *f;
    load(&profile, file);
    place = find(&profile, section, key);
    if (ok && place.key_line >= 0)
    {
        free(profile.lines[place.key_line]);
        sprintf(line, "%s=%s\r\n", key, value);
        profile.lines[place.key_line] = line;
        line = NULL;
    }
    else if (ok)
    {
        int at = place.insert_before >= 0 ? place.insert_before : profile.count;
        /* A line before the new one that has no line ending gets one. */
        if (at > 0 && strchr(profile.lines[at - 1], '\n') == NULL)
        {
            char *ended = realloc(profile.lines[at - 1], strlen(profile.lines[at - 1]) + 3);
            ok = ended != NULL;
            if (ok)
                profile.lines[at - 1] = strcat(ended, "\r\n");
        }
        if (ok && place.insert_before < 0)
        {
            sprintf(line, "[%s]\r\n", section);
            ok = add_line(&profile, at++, line);
        }
        sprintf(line, "%s=%s\r\n", key, value);
        ok = ok && add_line(&profile, at, line);
    }
    f = ok ? open_profile(file, "w") : NULL;
    for (i = 0; f != NULL && i < profile.count; i++)
        fputs(profile.lines[i], f);
    ok = f != NULL && fclose(f) == 0;
    free(line);
    release(&profile);
    return ok;
}
