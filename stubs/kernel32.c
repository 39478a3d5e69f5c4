/* Remplaçant des quatre appels kernel32 de Procs (OpenProcess, QueryFullProcessImageName,
   GetExitCodeProcess, CloseHandle), que Mono n'a pas hors Windows : une petite bibliothèque
   native au-dessus de /proc. Le « handle » est le pid lui-même. LanleNo.exe.config y renvoie
   kernel32.dll par un dllmap. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define STILL_ACTIVE 259

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char p[64];
    struct stat st;
    snprintf(p, sizeof p, "/proc/%d", pid);
    return pid > 0 && stat(p, &st) == 0 ? (void *)(intptr_t)pid : NULL;
}

/* Chemin de l'image en UTF-16, comme le marshale CharSet.Unicode ; size : en caractères. */
int QueryFullProcessImageName(void *h, int flags, uint16_t *name, int *size)
{
    char p[64], path[4096], *in = path, *out = (char *)name;
    snprintf(p, sizeof p, "/proc/%d/exe", (int)(intptr_t)h);
    ssize_t n = readlink(p, path, sizeof path);
    if (n < 0 || *size < 1) return 0;
    size_t inleft = n, outleft = (*size - 1) * 2;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    size_t r = iconv(cd, &in, &inleft, &out, &outleft);
    iconv_close(cd);
    if (r == (size_t)-1) return 0;
    *size = (int)((uint16_t *)out - name);
    name[*size] = 0;
    return 1;
}

/* 259 tant que le processus vit ; un zombie ou un pid disparu est sorti (code 0). */
int GetExitCodeProcess(void *h, uint32_t *code)
{
    char p[64], line[512] = "", *end;
    snprintf(p, sizeof p, "/proc/%d/stat", (int)(intptr_t)h);
    FILE *f = fopen(p, "r");
    if (f) {
        if (!fgets(line, sizeof line, f)) line[0] = 0;
        fclose(f);
    }
    end = strrchr(line, ')');
    *code = end && end[1] && end[2] != 'Z' && end[2] != 'X' ? STILL_ACTIVE : 0;
    return 1;
}

int CloseHandle(void *h)
{
    return 1;
}
