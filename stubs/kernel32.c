/* Stand-in for the kernel32.dll calls that UsbNativeLink makes, for machines without Windows.
   Events run on pthreads. CreateFileW opens a port's name, less its \\.\ prefix, as a file in
   the working directory; a read with nothing there stays pending until CancelIo ends it. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

enum { WAIT_OBJECT_0 = 0, WAIT_TIMEOUT = 0x102, STATUS_PENDING = 0x103, STATUS_CANCELLED = 0xC0000120,
       ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_READ_FAULT = 30,
       ERROR_OPERATION_ABORTED = 995, ERROR_IO_INCOMPLETE = 996, ERROR_IO_PENDING = 997 };

typedef struct { uintptr_t Internal, InternalHigh; unsigned int Offset, OffsetHigh; void *hEvent; } OVERLAPPED;

/* An event, or a file with fd set and the read that is pending on it. */
typedef struct { pthread_mutex_t lock; pthread_cond_t changed; int manual, signaled, fd; OVERLAPPED *pending; } object;

static __thread unsigned int last_error;

unsigned int GetLastError(void) { return last_error; }

object *CreateEventW(void *attributes, int manual, int initial, const void *name)
{
    object *event = calloc(1, sizeof(object));
    pthread_mutex_init(&event->lock, NULL);
    pthread_cond_init(&event->changed, NULL);
    event->manual = manual;
    event->signaled = initial;
    event->fd = -1;
    return event;
}

static int set_state(object *event, int signaled)
{
    pthread_mutex_lock(&event->lock);
    event->signaled = signaled;
    pthread_cond_broadcast(&event->changed);
    pthread_mutex_unlock(&event->lock);
    return 1;
}

int SetEvent(object *event) { return set_state(event, 1); }
int ResetEvent(object *event) { return set_state(event, 0); }

unsigned int WaitForSingleObject(object *event, unsigned int ms)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    long ns = until.tv_nsec + ms % 1000 * 1000000L;
    until.tv_sec += ms / 1000 + ns / 1000000000L;
    until.tv_nsec = ns % 1000000000L;
    pthread_mutex_lock(&event->lock);
    while (!event->signaled && pthread_cond_timedwait(&event->changed, &event->lock, &until) == 0) {}
    int signaled = event->signaled;
    if (signaled && !event->manual) event->signaled = 0;
    pthread_mutex_unlock(&event->lock);
    return signaled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}

int CloseHandle(object *handle)
{
    if (!handle) { last_error = ERROR_INVALID_HANDLE; return 0; }
    if (handle->fd >= 0) close(handle->fd);
    pthread_cond_destroy(&handle->changed);
    pthread_mutex_destroy(&handle->lock);
    free(handle);
    return 1;
}

object *CreateFileW(const unsigned short *name, unsigned int access, unsigned int share, void *security,
                    unsigned int disposition, unsigned int flags, void *template_file)
{
    char path[260];
    int n = 0;
    if (name[0] == '\\' && name[1] == '\\' && name[2] == '.' && name[3] == '\\') name += 4;
    for (; name[n] && n < (int)sizeof path - 1; n++) path[n] = (char)name[n];
    path[n] = 0;
    int fd = open(path, O_RDWR);
    if (fd < 0) { last_error = errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED; return (object *)-1; }
    object *file = CreateEventW(NULL, 1, 0, NULL);
    file->fd = fd;
    return file;
}

static void complete(OVERLAPPED *overlapped, uintptr_t status, uintptr_t count)
{
    overlapped->Internal = status;
    overlapped->InternalHigh = count;
    SetEvent(overlapped->hEvent);
}

int ReadFile(object *file, void *buffer, unsigned int size, unsigned int *read_count, OVERLAPPED *overlapped)
{
    ssize_t got = read(file->fd, buffer, size);
    if (got < 0) { last_error = ERROR_READ_FAULT; return 0; }
    if (got == 0)
    {
        overlapped->Internal = STATUS_PENDING;
        file->pending = overlapped;
        last_error = ERROR_IO_PENDING;
        return 0;
    }
    *read_count = got;
    complete(overlapped, 0, got);
    return 1;
}

int CancelIo(object *file)
{
    if (file->pending) complete(file->pending, STATUS_CANCELLED, 0);
    file->pending = NULL;
    return 1;
}

int GetOverlappedResult(object *file, OVERLAPPED *overlapped, unsigned int *count, int wait)
{
    while (overlapped->Internal == STATUS_PENDING)
    {
        if (!wait) { last_error = ERROR_IO_INCOMPLETE; return 0; }
        WaitForSingleObject(overlapped->hEvent, 0xFFFFFFFF);
    }
    *count = overlapped->InternalHigh;
    if (overlapped->Internal == STATUS_CANCELLED) { last_error = ERROR_OPERATION_ABORTED; return 0; }
    return 1;
}

/* The caller's critical section holds a pointer to the mutex, which is larger on Arm64. */
void InitializeCriticalSection(pthread_mutex_t **section)
{
    pthread_mutexattr_t recursive;
    pthread_mutexattr_init(&recursive);
    pthread_mutexattr_settype(&recursive, PTHREAD_MUTEX_RECURSIVE);
    *section = malloc(sizeof(pthread_mutex_t));
    pthread_mutex_init(*section, &recursive);
}

void DeleteCriticalSection(pthread_mutex_t **section)
{
    pthread_mutex_destroy(*section);
    free(*section);
}
