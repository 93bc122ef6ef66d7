/* Stand-in for the Windows kernel's named events that MCEClassLibrary opens and sets (kernel32.dll):
   a named event is the POSIX named semaphore of the same name, which its creator makes. */
#include <fcntl.h>
#include <semaphore.h>
#include <stdio.h>

void *OpenEvent(void *desiredAccess, int inheritHandle, const char *name)
{
    char semName[256];
    snprintf(semName, sizeof semName, "/%s", name);
    sem_t *sem = sem_open(semName, 0);
    return sem == SEM_FAILED ? NULL : sem;
}

int SetEvent(void *event)
{
    return event != NULL && sem_post((sem_t *)event) == 0;
}
