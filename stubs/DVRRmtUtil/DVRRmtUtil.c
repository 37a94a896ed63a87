/*
 * Stand-in for DVRRmtUtil.dll, the Windows helper library that speaks to the video recorder and to
 * the remote viewer program. It has only the six functions that src/DVRRmtUtil/DVRRmtUtil.cs imports.
 * The shared store is a POSIX shared memory object (/dev/shm/DVRRmtShare): int values keyed by an ID
 * from 0 to 63, each slot a pair (set flag, value). The remote viewer counts as running while a
 * process named DVRRmt runs. The recorder is a device and isn't rebuilt: camera n is named "Camera n".
 */
#include <dirent.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define SHARE_NAME "/DVRRmtShare"
#define SHARE_SLOTS 64

typedef struct { int set; int value; } Slot;

static pthread_mutex_t share_lock = PTHREAD_MUTEX_INITIALIZER;
static Slot *share = NULL;

int MCEShareOpen(void)
{
    pthread_mutex_lock(&share_lock);
    if (share == NULL)
    {
        int fd = shm_open(SHARE_NAME, O_RDWR | O_CREAT, 0666);
        if (fd >= 0)
        {
            if (ftruncate(fd, sizeof(Slot) * SHARE_SLOTS) == 0)
            {
                void *map = mmap(NULL, sizeof(Slot) * SHARE_SLOTS, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
                share = map == MAP_FAILED ? NULL : map;
            }
            close(fd);
        }
    }
    int opened = share != NULL;
    pthread_mutex_unlock(&share_lock);
    return opened;
}

void MCEShareClose(void)
{
    pthread_mutex_lock(&share_lock);
    if (share != NULL)
    {
        munmap(share, sizeof(Slot) * SHARE_SLOTS);
        share = NULL;
    }
    pthread_mutex_unlock(&share_lock);
}

int MCEShareGetIntValue(int nID, int nDefValue)
{
    pthread_mutex_lock(&share_lock);
    int value = nDefValue;
    if (share != NULL && nID >= 0 && nID < SHARE_SLOTS && share[nID].set)
        value = share[nID].value;
    pthread_mutex_unlock(&share_lock);
    return value;
}

void MCEShareSetIntValue(int nID, int nValue)
{
    pthread_mutex_lock(&share_lock);
    if (share != NULL && nID >= 0 && nID < SHARE_SLOTS)
    {
        share[nID].value = nValue;
        share[nID].set = 1;
    }
    pthread_mutex_unlock(&share_lock);
}

int MCEIsRemoteRunning(void)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    int running = 0;
    while (!running && proc != NULL && (entry = readdir(proc)) != NULL)
    {
        char path[300], name[32] = "";
        snprintf(path, sizeof(path), "/proc/%s/comm", entry->d_name);
        FILE *comm = fopen(path, "r");
        if (comm == NULL)
            continue;
        if (fgets(name, sizeof(name), comm) != NULL)
            running = strcmp(name, "DVRRmt\n") == 0;
        fclose(comm);
    }
    if (proc != NULL)
        closedir(proc);
    return running;
}

int MCEGetPositionName(int nCameraNo, char *cameraNameBuffer, int nBufferLength)
{
    if (nBufferLength > 0)
        snprintf(cameraNameBuffer, nBufferLength, "Camera %d", nCameraNo);
    return 1;
}
