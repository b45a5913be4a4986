/* Stand-in for Windows' winmm.dll: mciSendString keeps the aliases the program opens and, instead of
   playing a sound, appends the sound file's path as a line to the file named by PORTAIL_SOUND_LOG
   (when that variable is set). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Alias { char *name, *file; struct Alias *next; } Alias;
static Alias *aliases;

static char *word(const char **p)
{
    const char *s = *p, *e;
    while (*s == ' ') s++;
    if (*s == '"') { s++; e = strchr(s, '"'); if (!e) e = s + strlen(s); *p = *e ? e + 1 : e; }
    else { e = s; while (*e && *e != ' ') e++; *p = e; }
    return strndup(s, e - s);
}

int mciSendString(const char *cmd, char *ret, unsigned len, void *cb)
{
    const char *p = cmd;
    char *verb = word(&p);
    if (!strcmp(verb, "open")) {
        char *file = word(&p), *w;
        while (file && *(w = word(&p))) {
            if (!strcmp(w, "alias")) {
                Alias *a = malloc(sizeof(Alias));
                a->name = word(&p); a->file = file; a->next = aliases; aliases = a;
                file = NULL;
            }
            free(w);
        }
        free(file);
    } else if (!strcmp(verb, "play")) {
        char *name = word(&p);
        const char *log = getenv("PORTAIL_SOUND_LOG");
        for (Alias *a = aliases; a; a = a->next)
            if (!strcmp(a->name, name) && log) {
                FILE *f = fopen(log, "a");
                if (f) { fprintf(f, "%s\n", a->file); fclose(f); }
                break;
            }
        free(name);
    } else if (!strcmp(verb, "close")) {
        char *what = word(&p);
        if (!strcmp(what, "all")) while (aliases) { Alias *a = aliases; aliases = a->next; free(a->name); free(a->file); free(a); }
        free(what);
    }
    free(verb);
    return 0;
}
