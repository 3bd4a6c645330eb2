/*
 * Stand-in for the Windows advapi32.dll Credential Manager functions (CredReadW, CredWriteW,
 * CredDeleteW, CredFree), for running the DrasaLin client under Mono on Linux. Mono resolves
 * [DllImport("advapi32.dll")] to libadvapi32.so in the assembly's folder.
 * Build: gcc -shared -fPIC -O2 -o OUT/libadvapi32.so stubs/win32/advapi32.c
 *
 * Only generic credentials (CRED_TYPE_GENERIC = 1) are kept. Each one is a file in
 * $XDG_DATA_HOME/DrasaLinCredentials (or $HOME/.local/share/DrasaLinCredentials), mode 0600,
 * written to a temporary file and renamed into place. The file name is "g-" followed by the hex
 * of the target name's UTF-16LE bytes (or, for long names, "h-" and a hash; the file also holds
 * the full target name, which is checked on read). Target names are compared exactly
 * (case-sensitively). TargetName, UserName, Persist and CredentialBlob are kept; Comment,
 * attributes and TargetAlias are not.
 *
 * Strings are UTF-16LE (the client declares CharSet.Unicode). Mono's SetLastError = true takes
 * the last error from errno, so failures set errno to the Win32 error code:
 * 1168 ERROR_NOT_FOUND, 87 ERROR_INVALID_PARAMETER, 8 ERROR_NOT_ENOUGH_MEMORY,
 * 30 ERROR_READ_FAULT, 29 ERROR_WRITE_FAULT. Success sets errno to 0.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_WRITE_FAULT 29
#define ERROR_READ_FAULT 30
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168

#define CRED_TYPE_GENERIC 1
#define CRED_MAX_CREDENTIAL_BLOB_SIZE (5 * 512)
#define CRED_MAX_STRING_LENGTH 32767 /* characters, without the terminator */

/* The layout matches the C# [StructLayout(LayoutKind.Sequential)] CREDENTIAL on 64-bit:
 * 80 bytes, CredentialBlob at offset 40. */
typedef struct {
    uint32_t dwLowDateTime;
    uint32_t dwHighDateTime;
} FILETIME;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIALW;

/* CredReadW's block: a header holding the block's size (so CredFree can wipe it), then the
 * struct, the target name, the user name and the blob. */
typedef struct {
    size_t size;
    size_t padding;
} block_header;

/* The stored file: this header, then the target name, the user name (UTF-16LE, no
 * terminators) and the blob. */
static const char file_magic[8] = {'D', 'L', 'C', 'R', 'E', 'D', '1', '\0'};
typedef struct {
    char magic[8];
    uint32_t type;
    uint32_t persist;
    uint32_t last_written_low;
    uint32_t last_written_high;
    uint32_t target_bytes;
    uint32_t user_bytes;
    uint32_t blob_size;
    uint32_t reserved;
} file_header;

static int fail(int win32_error)
{
    errno = win32_error;
    return 0;
}

static size_t utf16_length(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
        length++;
    return length;
}

/* Creates each missing folder of path (mode 0700); 0 on success. */
static int make_folders(const char *path)
{
    char buffer[PATH_MAX];
    size_t length = strlen(path);
    if (length == 0 || length >= sizeof buffer)
        return -1;
    memcpy(buffer, path, length + 1);
    for (size_t i = 1; i <= length; i++) {
        if (buffer[i] == '/' || buffer[i] == '\0') {
            char saved = buffer[i];
            buffer[i] = '\0';
            if (mkdir(buffer, 0700) != 0 && errno != EEXIST)
                return -1;
            buffer[i] = saved;
        }
    }
    return 0;
}

/* Writes the credentials folder into folder; 0 on success. */
static int credentials_folder(char *folder, size_t size, int create)
{
    const char *data_home = getenv("XDG_DATA_HOME");
    int written;
    if (data_home && data_home[0] == '/') {
        written = snprintf(folder, size, "%s/DrasaLinCredentials", data_home);
    } else {
        const char *home = getenv("HOME");
        if (!home || home[0] != '/') {
            struct passwd *entry = getpwuid(getuid());
            home = entry ? entry->pw_dir : NULL;
        }
        if (!home || home[0] != '/')
            return -1;
        written = snprintf(folder, size, "%s/.local/share/DrasaLinCredentials", home);
    }
    if (written < 0 || (size_t)written >= size)
        return -1;
    if (create) {
        if (make_folders(folder) != 0)
            return -1;
        chmod(folder, 0700);
    }
    return 0;
}

/* Writes the credential's file path into path; 0 on success. */
static int credential_path(const uint16_t *target, size_t length, char *path, size_t size,
                           int create)
{
    static const char digits[] = "0123456789abcdef";
    char folder[PATH_MAX];
    char name[256];
    if (credentials_folder(folder, sizeof folder, create) != 0)
        return -1;
    if (length * 4 + 2 < 200) {
        size_t at = 0;
        name[at++] = 'g';
        name[at++] = '-';
        for (size_t i = 0; i < length; i++) {
            uint8_t low = (uint8_t)(target[i] & 0xFF), high = (uint8_t)(target[i] >> 8);
            name[at++] = digits[low >> 4];
            name[at++] = digits[low & 15];
            name[at++] = digits[high >> 4];
            name[at++] = digits[high & 15];
        }
        name[at] = '\0';
    } else {
        /* Two independent 64-bit FNV-1a hashes of the UTF-16LE bytes, and the length. */
        uint64_t first = 0xcbf29ce484222325ull, second = 0x84222325cbf29ce4ull;
        for (size_t i = 0; i < length; i++) {
            uint8_t bytes[2] = {(uint8_t)(target[i] & 0xFF), (uint8_t)(target[i] >> 8)};
            for (int b = 0; b < 2; b++) {
                first = (first ^ bytes[b]) * 0x100000001b3ull;
                second = (second ^ (uint8_t)~bytes[b]) * 0x100000001b3ull;
            }
        }
        snprintf(name, sizeof name, "h-%016llx%016llx-%zu", (unsigned long long)first,
                 (unsigned long long)second, length);
    }
    int written = snprintf(path, size, "%s/%s", folder, name);
    return written < 0 || (size_t)written >= size ? -1 : 0;
}

static int valid_target(const uint16_t *target, size_t *length)
{
    if (!target)
        return 0;
    *length = utf16_length(target);
    return *length > 0 && *length <= CRED_MAX_STRING_LENGTH;
}

static int write_all(int descriptor, const void *data, size_t size)
{
    const uint8_t *at = data;
    while (size > 0) {
        ssize_t written = write(descriptor, at, size);
        if (written < 0) {
            if (errno == EINTR)
                continue;
            return -1;
        }
        at += written;
        size -= (size_t)written;
    }
    return 0;
}

static void current_filetime(FILETIME *time)
{
    struct timeval now;
    gettimeofday(&now, NULL);
    /* 100-nanosecond intervals since 1601-01-01 UTC. */
    uint64_t ticks = ((uint64_t)now.tv_sec + 11644473600ull) * 10000000ull +
                     (uint64_t)now.tv_usec * 10ull;
    time->dwLowDateTime = (uint32_t)ticks;
    time->dwHighDateTime = (uint32_t)(ticks >> 32);
}

void CredFree(void *buffer);

int CredWriteW(const CREDENTIALW *credential, uint32_t flags)
{
    (void)flags;
    size_t target_length, user_length = 0;
    if (!credential || credential->Type != CRED_TYPE_GENERIC ||
        !valid_target(credential->TargetName, &target_length))
        return fail(ERROR_INVALID_PARAMETER);
    if (credential->CredentialBlobSize > CRED_MAX_CREDENTIAL_BLOB_SIZE ||
        (credential->CredentialBlobSize > 0 && !credential->CredentialBlob))
        return fail(ERROR_INVALID_PARAMETER);
    if (credential->UserName) {
        user_length = utf16_length(credential->UserName);
        if (user_length > CRED_MAX_STRING_LENGTH)
            return fail(ERROR_INVALID_PARAMETER);
    }

    char path[PATH_MAX], temporary[PATH_MAX + 16];
    if (credential_path(credential->TargetName, target_length, path, sizeof path, 1) != 0)
        return fail(ERROR_WRITE_FAULT);
    if (snprintf(temporary, sizeof temporary, "%s.XXXXXX", path) >= (int)sizeof temporary)
        return fail(ERROR_WRITE_FAULT);

    file_header header;
    FILETIME now;
    current_filetime(&now);
    memset(&header, 0, sizeof header);
    memcpy(header.magic, file_magic, sizeof header.magic);
    header.type = credential->Type;
    header.persist = credential->Persist;
    header.last_written_low = now.dwLowDateTime;
    header.last_written_high = now.dwHighDateTime;
    header.target_bytes = (uint32_t)(target_length * 2);
    header.user_bytes = (uint32_t)(user_length * 2);
    header.blob_size = credential->CredentialBlobSize;

    int descriptor = mkostemp(temporary, O_CLOEXEC); /* created with mode 0600 */
    if (descriptor < 0)
        return fail(ERROR_WRITE_FAULT);
    int ok = fchmod(descriptor, 0600) == 0 &&
             write_all(descriptor, &header, sizeof header) == 0 &&
             write_all(descriptor, credential->TargetName, header.target_bytes) == 0 &&
             (user_length == 0 ||
              write_all(descriptor, credential->UserName, header.user_bytes) == 0) &&
             (header.blob_size == 0 ||
              write_all(descriptor, credential->CredentialBlob, header.blob_size) == 0) &&
             fsync(descriptor) == 0;
    if (close(descriptor) != 0)
        ok = 0;
    if (!ok || rename(temporary, path) != 0) {
        unlink(temporary);
        return fail(ERROR_WRITE_FAULT);
    }
    errno = 0;
    return 1;
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    (void)flags;
    size_t target_length;
    if (!credential || !valid_target(target, &target_length))
        return fail(ERROR_INVALID_PARAMETER);
    *credential = NULL;
    if (type != CRED_TYPE_GENERIC)
        return fail(ERROR_NOT_FOUND);

    char path[PATH_MAX];
    if (credential_path(target, target_length, path, sizeof path, 0) != 0)
        return fail(ERROR_NOT_FOUND);
    int descriptor = open(path, O_RDONLY | O_CLOEXEC);
    if (descriptor < 0)
        return fail(errno == ENOENT || errno == ENOTDIR ? ERROR_NOT_FOUND : ERROR_READ_FAULT);
    FILE *file = fdopen(descriptor, "rb");
    if (!file) {
        close(descriptor);
        return fail(ERROR_READ_FAULT);
    }

    file_header header;
    if (fread(&header, sizeof header, 1, file) != 1 ||
        memcmp(header.magic, file_magic, sizeof header.magic) != 0 ||
        header.target_bytes % 2 != 0 || header.user_bytes % 2 != 0 ||
        header.target_bytes > CRED_MAX_STRING_LENGTH * 2 ||
        header.user_bytes > CRED_MAX_STRING_LENGTH * 2 ||
        header.blob_size > CRED_MAX_CREDENTIAL_BLOB_SIZE) {
        fclose(file);
        return fail(ERROR_READ_FAULT);
    }
    if (header.target_bytes != target_length * 2 || header.type != type) {
        /* A different target whose long name hashed to the same file. */
        fclose(file);
        return fail(ERROR_NOT_FOUND);
    }

    size_t size = sizeof(block_header) + sizeof(CREDENTIALW) + header.target_bytes + 2 +
                  (header.user_bytes ? header.user_bytes + 2 : 0) + header.blob_size;
    uint8_t *block = calloc(1, size);
    if (!block) {
        fclose(file);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    ((block_header *)block)->size = size;
    CREDENTIALW *result = (CREDENTIALW *)(block + sizeof(block_header));
    uint8_t *at = (uint8_t *)(result + 1);
    result->TargetName = (uint16_t *)at;
    at += header.target_bytes + 2;
    if (header.user_bytes) {
        result->UserName = (uint16_t *)at;
        at += header.user_bytes + 2;
    }
    result->CredentialBlob = header.blob_size ? at : NULL;

    int ok = fread(result->TargetName, 1, header.target_bytes, file) == header.target_bytes &&
             (header.user_bytes == 0 ||
              fread(result->UserName, 1, header.user_bytes, file) == header.user_bytes) &&
             (header.blob_size == 0 ||
              fread(result->CredentialBlob, 1, header.blob_size, file) == header.blob_size);
    fclose(file);
    if (!ok) {
        explicit_bzero(block, size);
        free(block);
        return fail(ERROR_READ_FAULT);
    }
    if (memcmp(result->TargetName, target, header.target_bytes) != 0) {
        explicit_bzero(block, size);
        free(block);
        return fail(ERROR_NOT_FOUND);
    }
    result->Type = header.type;
    result->Persist = header.persist;
    result->LastWritten.dwLowDateTime = header.last_written_low;
    result->LastWritten.dwHighDateTime = header.last_written_high;
    result->CredentialBlobSize = header.blob_size;
    *credential = result;
    errno = 0;
    return 1;
}

int CredDeleteW(const uint16_t *target, uint32_t type, uint32_t flags)
{
    (void)flags;
    size_t target_length;
    if (!valid_target(target, &target_length))
        return fail(ERROR_INVALID_PARAMETER);
    if (type != CRED_TYPE_GENERIC)
        return fail(ERROR_NOT_FOUND);
    /* Reading first checks that the file holds this exact target (long names are hashed). A
     * damaged file at this target's path is removed all the same. */
    CREDENTIALW *existing;
    if (CredReadW(target, type, 0, &existing))
        CredFree(existing);
    else if (errno != ERROR_READ_FAULT)
        return 0; /* errno is already set */

    char path[PATH_MAX];
    if (credential_path(target, target_length, path, sizeof path, 0) != 0)
        return fail(ERROR_NOT_FOUND);
    if (unlink(path) != 0)
        return fail(errno == ENOENT ? ERROR_NOT_FOUND : ERROR_WRITE_FAULT);
    errno = 0;
    return 1;
}

void CredFree(void *buffer)
{
    if (!buffer)
        return;
    uint8_t *block = (uint8_t *)buffer - sizeof(block_header);
    explicit_bzero(block, ((block_header *)block)->size);
    free(block);
}
