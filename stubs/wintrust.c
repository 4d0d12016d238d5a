/* Stand-in for Windows' wintrust.dll: WinVerifyTrust, which the updater calls to ask whether
   Windows trusts the Authenticode signature of a downloaded installer. winhost builds it as
   stubs/bin/libwintrust.so and puts stubs/bin on LD_LIBRARY_PATH, where Mono finds it for
   "wintrust.dll". The work is done by Mono's chktrust: 0 when `chktrust -q FILE` exits 0 (a valid
   signature that chains to a root in Mono's Trust store), TRUST_E_SUBJECT_NOT_TRUSTED otherwise.
   chktrust checks no revocation, so unless dwProvFlags holds WTD_REVOCATION_CHECK_NONE, Mono's
   X509Chain then checks the signer's whole chain offline, against the CRLs in Mono's stores: a
   revoked certificate, or one whose CRL is missing, is refused. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004
#define TRUST_E_NOSIGNATURE         0x800B0100
#define WTD_CHOICE_FILE             1
#define WTD_REVOCATION_CHECK_NONE   0x10

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;    /* UTF-16 */
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
} WINTRUST_DATA;

/* Run by csharp, which exits 0 even when its code fails to compile or throws: 2 is the answer
   that the chain holds. */
#define X509 "System.Security.Cryptography.X509Certificates."
static const char revocation[] =
    "var chain = new " X509 "X509Chain();"
    "chain.ChainPolicy.RevocationMode = " X509 "X509RevocationMode.Offline;"
    "chain.ChainPolicy.RevocationFlag = " X509 "X509RevocationFlag.EntireChain;"
    "System.Environment.Exit(chain.Build(new " X509 "X509Certificate2(" X509 "X509Certificate.CreateFromSignedFile("
    "System.Environment.GetEnvironmentVariable(\"WINTRUST_FILE\")))) ? 2 : 1);";

/* UTF-16 to UTF-8; 0 when it does not fit. */
static int utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len >= size) return 0;
        if (len == 1) { out[n++] = (char)c; continue; }
        out[n++] = (char)((len == 2 ? 0xC0 : len == 3 ? 0xE0 : 0xF0) | (c >> (6 * (len - 1))));
        for (int i = len - 2; i >= 0; i--) out[n++] = (char)(0x80 | ((c >> (6 * i)) & 0x3F));
    }
    out[n] = 0;
    return 1;
}

/* The exit code of PROGRAM ARG1 ARG2, -1 when it did not exit; FILE is in its environment as
   WINTRUST_FILE. */
static int run(const char *program, const char *arg1, const char *arg2, const char *file)
{
    pid_t pid = fork();
    if (pid == 0) {
        setenv("WINTRUST_FILE", file, 1);
        /* chktrust prints a banner even with -q, csharp its errors: both stay off the program's console. */
        int null = open("/dev/null", O_WRONLY);
        dup2(null, 1);
        dup2(null, 2);
        execlp(program, program, arg1, arg2, (char *)0);
        _exit(127);
    }
    int status;
    return pid > 0 && waitpid(pid, &status, 0) == pid && WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

int32_t WinVerifyTrust(void *hwnd, const void *action, WINTRUST_DATA *data)
{
    char path[4096];
    (void)hwnd; (void)action;
    if (!data || data->dwUnionChoice != WTD_CHOICE_FILE || !data->pFile || !data->pFile->pcwszFilePath
        || !utf8(data->pFile->pcwszFilePath, path, sizeof path))
        return (int32_t)TRUST_E_NOSIGNATURE;
    if (run("chktrust", "-q", path, path) != 0)
        return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
    if (data->dwProvFlags & WTD_REVOCATION_CHECK_NONE)
        return 0;
    return run("csharp", "-e", revocation, path) == 2 ? 0 : (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
}
