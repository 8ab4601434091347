/* Stand-in for kernel32.dll's CloseHandle, used to try and test the service under Mono on this machine.
   The logon stand-in's tokens are plain uids, so there is nothing to close. */
int CloseHandle(void *handle)
{
    return 1;
}
