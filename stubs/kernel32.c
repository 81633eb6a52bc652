/*
 * Stand-in for the few kernel32.dll functions ArusLimit calls, on Linux: OpenProcess gives a
 * handle that names a live PID, CloseHandle releases it, and GetPackageFamilyName answers
 * APPMODEL_ERROR_NO_PACKAGE, as Windows does for a process that is not packaged.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define APPMODEL_ERROR_NO_PACKAGE 15700
/* Handles are the PID with this tag, so a handle is never 0 and never a small file number. */
#define PROCESS_TAG 0x50000000u

void *OpenProcess(uint32_t desired, int inherit, uint32_t pid) {
    (void)desired; (void)inherit;
    char path[32]; snprintf(path, sizeof path, "/proc/%u", pid);
    if (pid == 0 || access(path, F_OK) != 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return (void *)(uintptr_t)(PROCESS_TAG | pid);
}

int CloseHandle(void *handle) { return handle != NULL; }

int32_t GetPackageFamilyName(void *process, uint32_t *length, uint16_t *name) {
    (void)name;
    if (!process || !length) return ERROR_INVALID_PARAMETER;
    *length = 0;
    return APPMODEL_ERROR_NO_PACKAGE;
}
