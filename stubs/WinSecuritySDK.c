/* Stand-in for PDD's security SDK (WinSecuritySDK.dll), not the SDK: a Windows binary that no
 * machine here can load. init() makes a fresh token from random bytes, get_pati() returns it,
 * and an empty string before init. Built with gcc -shared -fPIC and found by Mono through the
 * dllmap in Torvoza.Kingshop.Api.PDDSafe.dll.config. */
#include <stdio.h>

static char pati[65];

void init(const char *app_name)
{
    unsigned char bytes[32];
    FILE *random = fopen("/dev/urandom", "rb");
    size_t read = random ? fread(bytes, 1, sizeof bytes, random) : 0;
    if (random)
        fclose(random);
    if (read != sizeof bytes)
        return;
    for (size_t i = 0; i < sizeof bytes; i++)
        sprintf(pati + 2 * i, "%02x", bytes[i]);
}

const char *get_pati(void)
{
    return pati;
}
