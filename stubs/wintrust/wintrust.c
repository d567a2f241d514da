/*
 * Stand-in for Windows' wintrust.dll, which is not here. Its WinVerifyTrust answers the calls that
 * AuthentiCodeHelper makes (generic verify action, one file, no UI) by really verifying the file's
 * Authenticode signature with `osslsigncode verify`, against the trusted certificates (PEM) in the file
 * that the WINTRUST_CAFILE environment variable names. Where a handle is given, the handle's file is
 * verified. It answers 0 when the signature is good, Windows' TRUST_E_ code when not.
 * Built into the host's folder as libwintrust.so, where Mono's DllImport("wintrust.dll") finds it.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_PROVIDER_UNKNOWN 0x800B0001u
#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u
#define TRUST_E_NOSIGNATURE 0x800B0100u
#define WTD_CHOICE_FILE 1

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    intptr_t hFile;
    GUID *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

static const GUID GenericVerifyV2 = { 0x00AAC56B, 0xCD44, 0x11D0, { 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE } };

/* UTF-16 (as Mono marshals a Unicode string) to UTF-8 */
static int to_utf8(const uint16_t *source, char *target, size_t size)
{
    size_t n = 0;
    for (; *source; source++) {
        uint32_t c = *source;
        if (c >= 0xD800 && c < 0xDC00 && source[1] >= 0xDC00 && source[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++source - 0xDC00);
        }
        if (n + 4 >= size) {
            return -1;
        }
        if (c < 0x80) {
            target[n++] = (char)c;
        } else if (c < 0x800) {
            target[n++] = (char)(0xC0 | c >> 6);
            target[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            target[n++] = (char)(0xE0 | c >> 12);
            target[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            target[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            target[n++] = (char)(0xF0 | c >> 18);
            target[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            target[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            target[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    target[n] = 0;
    return 0;
}

int32_t WinVerifyTrust(void *hwnd, const GUID *action, const WINTRUST_DATA *data)
{
    char path[4096], output[65536];
    const char *cafile = getenv("WINTRUST_CAFILE");
    int pipefd[2], status;
    size_t length = 0;
    ssize_t n;
    pid_t child;

    (void)hwnd;
    if (memcmp(action, &GenericVerifyV2, sizeof(GUID)) != 0) {
        return (int32_t)TRUST_E_PROVIDER_UNKNOWN;
    }
    if (data == NULL || data->dwUnionChoice != WTD_CHOICE_FILE || data->pFile == NULL) {
        return (int32_t)TRUST_E_SUBJECT_FORM_UNKNOWN;
    }
    if (data->pFile->hFile != 0) {
        /* Under Mono a file's handle is its descriptor: verify the very file that is open */
        snprintf(path, sizeof path, "/proc/%d/fd/%d", (int)getpid(), (int)data->pFile->hFile);
    } else if (data->pFile->pcwszFilePath == NULL || to_utf8(data->pFile->pcwszFilePath, path, sizeof path) != 0) {
        return (int32_t)TRUST_E_SUBJECT_FORM_UNKNOWN;
    }
    if (cafile == NULL || *cafile == 0 || pipe(pipefd) != 0) {
        return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
    }

    child = fork();
    if (child == 0) {
        dup2(pipefd[1], STDOUT_FILENO);
        dup2(pipefd[1], STDERR_FILENO);
        close(pipefd[0]);
        close(pipefd[1]);
        execlp("osslsigncode", "osslsigncode", "verify", "-in", path, "-CAfile", cafile, (char *)NULL);
        _exit(127);
    }
    close(pipefd[1]);
    while ((n = read(pipefd[0], output + length, sizeof output - 1 - length)) > 0 || (n < 0 && errno == EINTR)) {
        length += n > 0 ? (size_t)n : 0;
    }
    output[length] = 0;
    close(pipefd[0]);
    if (child < 0) {
        return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
    }
    while (waitpid(child, &status, 0) < 0 && errno == EINTR) {
    }

    if (WIFEXITED(status) && WEXITSTATUS(status) == 0) {
        return 0;
    }
    return (int32_t)(strstr(output, "No signature found") != NULL ? TRUST_E_NOSIGNATURE : TRUST_E_SUBJECT_NOT_TRUSTED);
}
