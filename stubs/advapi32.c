/* Stand-in for the Windows logon API (advapi32.dll), used to try and test the service under Mono on this machine.
   Mono loads it as libadvapi32.so from the program's folder; strings arrive as UTF-8. */
#include <pwd.h>
#include <stdint.h>
#include <unistd.h>

/* The Windows service account maps to the unprivileged Unix account "nobody"; the token is its uid. */
int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, void **token)
{
    struct passwd *account = getpwnam("nobody");
    if (account == NULL)
    {
        return 0;
    }
    *token = (void *)(intptr_t)account->pw_uid;
    return 1;
}

int DuplicateToken(void *token, int level, void **duplicate)
{
    *duplicate = token;
    return 1;
}

/* Ends the impersonation: the effective uid goes back to the real uid. */
int RevertToSelf(void)
{
    return seteuid(getuid()) == 0;
}
