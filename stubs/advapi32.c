/* Stand-in for SetServiceStatus of the Windows service control manager (advapi32.dll), built as
   libadvapi32.so for Mono: there is no such manager here, so it writes the state it is handed to
   stderr and reports success. */
#include <stdio.h>

typedef struct
{
    int dwServiceType;
    int dwCurrentState;
    int dwControlsAccepted;
    int dwWin32ExitCode;
    int dwServiceSpecificExitCode;
    int dwCheckPoint;
    int dwWaitHint;
} ServiceStatus;

int SetServiceStatus(void *handle, ServiceStatus *serviceStatus)
{
    fprintf(stderr, "SetServiceStatus: dwCurrentState %d\n", serviceStatus->dwCurrentState);
    return 1;
}
