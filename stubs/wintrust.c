/* Stand-in for Windows' wintrust.dll (WinVerifyTrust), built into libwintrust.so beside the
 * assembly (Directory.Build.targets). It reads the file path from the WINTRUST_DATA /
 * WINTRUST_FILE_INFO that CodeSignature passes and hands the Authenticode check on to
 * osslsigncode ("verify -in FILE"), trusting the CA file that WINTRUST_CAFILE names, else the
 * machine's CA bundle. 0 when it verifies, TRUST_E_SUBJECT_NOT_TRUSTED when not, 0 for Close. */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

#define WTD_CHOICE_FILE 1
#define WTD_STATEACTION_CLOSE 2
#define TRUST_E_NOSIGNATURE ((int)0x800B0100)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int)0x800B0004)

typedef struct {
    int cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    int cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    int dwUIChoice;
    int fdwRevocationChecks;
    int dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    int dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    int dwProvFlags;
    int dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

extern char **environ;

/* The UTF-16 path that Marshal.StringToHGlobalUni wrote, as UTF-8. */
static char *to_utf8(const uint16_t *w)
{
    size_t n = 0, o = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) {
            s[o++] = (char)c;
        } else if (c < 0x800) {
            s[o++] = (char)(0xC0 | c >> 6);
            s[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            s[o++] = (char)(0xE0 | c >> 12);
            s[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            s[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            s[o++] = (char)(0xF0 | c >> 18);
            s[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            s[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            s[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    s[o] = 0;
    return s;
}

int WinVerifyTrust(void *hwnd, const void *action, WINTRUST_DATA *data)
{
    (void)hwnd;
    (void)action;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE)
        return 0;
    if (data->dwUnionChoice != WTD_CHOICE_FILE || !data->pFile || !data->pFile->pcwszFilePath)
        return TRUST_E_NOSIGNATURE;
    char *path = to_utf8(data->pFile->pcwszFilePath);
    char *ca = getenv("WINTRUST_CAFILE");
    if (!ca || !*ca)
        ca = "/etc/ssl/certs/ca-certificates.crt";
    char *argv[] = { "osslsigncode", "verify", "-CAfile", ca, "-in", path, NULL };
    posix_spawn_file_actions_t quiet;
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&quiet, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int status = -1;
    int started = posix_spawnp(&pid, "osslsigncode", &quiet, NULL, argv, environ) == 0;
    if (started)
        waitpid(pid, &status, 0);
    posix_spawn_file_actions_destroy(&quiet);
    free(path);
    return started && WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
