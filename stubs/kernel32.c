/* Stands in for Windows: the kernel32 calls that read the explorer's memory.
   The stand-in's explorer is this process, so its memory is plain malloc. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define PROC 0x60001000

intptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid) { (void)access; (void)inherit; (void)pid; return PROC; }

void *VirtualAllocEx(intptr_t proc, void *addr, size_t size, uint32_t type, uint32_t protect)
{
    (void)addr; (void)type; (void)protect;
    return proc == PROC ? calloc(1, size) : NULL;
}

int WriteProcessMemory(intptr_t proc, void *addr, const void *buf, size_t size, size_t *done)
{
    if (proc != PROC) return 0;
    memcpy(addr, buf, size);
    if (done) *done = size;
    return 1;
}

int ReadProcessMemory(intptr_t proc, const void *addr, void *buf, size_t size, size_t *done)
{
    if (proc != PROC) return 0;
    memcpy(buf, addr, size);
    if (done) *done = size;
    return 1;
}

int VirtualFreeEx(intptr_t proc, void *addr, size_t size, uint32_t type)
{
    (void)size; (void)type;
    if (proc != PROC) return 0;
    free(addr);
    return 1;
}

int CloseHandle(intptr_t h) { return h == PROC; }
