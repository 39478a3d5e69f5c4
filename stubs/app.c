/* Remplaçant de l'app (ABP Trigger APP.exe), un programme natif : il ajoute ses arguments, une
   ligne par lancement, au fichier app-args.log posé à côté de lui, reste ouvert quelques secondes
   puis se ferme. Natif parce que Mono nomme chaque processus géré « mono-sgen », et
   Process.GetProcessesByName ne verrait jamais un remplaçant géré. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX], log[PATH_MAX + 16];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n < 0) return 1;
    self[n] = 0;
    snprintf(log, sizeof log, "%s/app-args.log", dirname(self));
    FILE *f = fopen(log, "a");
    if (f) {
        for (int i = 1; i < argc; i++) fprintf(f, i > 1 ? " %s" : "%s", argv[i]);
        fputc('\n', f);
        fclose(f);
    }
    sleep(3);
    return 0;
}
