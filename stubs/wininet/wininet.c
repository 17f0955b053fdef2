/*
 * Stand-in for Windows' wininet.dll: InternetGetConnectedState, which
 * InternetConnection.ConnectMain calls. It reports a connection while any
 * network interface is up; loopback counts, since the LCA service stand-in
 * listens there. Built into libwininet.dll.so beside ObdaTo.dll, where Mono
 * finds it for DllImport("wininet.dll").
 */
#include <ifaddrs.h>
#include <net/if.h>

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *interfaces, *item;
    int up = 0;

    if (flags)
        *flags = 0;
    if (getifaddrs(&interfaces) != 0)
        return 0;
    for (item = interfaces; item; item = item->ifa_next)
        if (item->ifa_flags & IFF_UP)
            up = 1;
    freeifaddrs(interfaces);
    return up;
}
