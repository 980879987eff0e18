/* Stand-in for Windows' user32.dll: SystemParametersInfo (and the A and W spellings that Mono
 * may look up) logs the action and the path into $PCDEPLOY_STUBS_LOG/user32.log and reports
 * success. Built into libuser32.so by stubs/start.sh and test.sh; Mono finds it on LD_LIBRARY_PATH. */
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

int SystemParametersInfo(unsigned int action, unsigned int param, const char *path, unsigned int winIni)
{
    const char *dir = getenv("PCDEPLOY_STUBS_LOG");
    char file[4096];
    if (!dir || !*dir)
        dir = "/tmp/pcdeploy-stubs";
    mkdir(dir, 0755);
    snprintf(file, sizeof file, "%s/user32.log", dir);
    FILE *log = fopen(file, "a");
    if (log) {
        fprintf(log, "SystemParametersInfo action=0x%04x param=%u path=%s flags=%u\n", action, param, path ? path : "", winIni);
        fclose(log);
    }
    return 1;
}

int SystemParametersInfoA(unsigned int action, unsigned int param, const char *path, unsigned int winIni)
{
    return SystemParametersInfo(action, param, path, winIni);
}

int SystemParametersInfoW(unsigned int action, unsigned int param, const char *path, unsigned int winIni)
{
    return SystemParametersInfo(action, param, path, winIni);
}
