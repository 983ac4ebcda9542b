/*
 * Stand-in for Windows' wininet.dll, which Linux lacks. It holds the one function that Sys calls,
 * InternetGetConnectedState, and reports a LAN connection when any network interface other than
 * loopback is up and running.
 * Build: gcc -shared -fPIC -o stubs/libwininet.so stubs/wininet.c
 * Mono finds it with LD_LIBRARY_PATH=stubs.
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(int *description, int reserved)
{
    struct ifaddrs *interfaces;
    struct ifaddrs *entry;

    *description = 0;
    if (getifaddrs(&interfaces) != 0)
    {
        return 0;
    }
    for (entry = interfaces; entry != NULL; entry = entry->ifa_next)
    {
        if ((entry->ifa_flags & IFF_UP) && (entry->ifa_flags & IFF_RUNNING) && !(entry->ifa_flags & IFF_LOOPBACK))
        {
            *description = INTERNET_CONNECTION_LAN;
            break;
        }
    }
    freeifaddrs(interfaces);
    return *description != 0;
}
