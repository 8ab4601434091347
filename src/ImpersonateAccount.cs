using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;
using System.Security.Permissions;

namespace Torritix.Services.Ph.Ome.PhomePluginWindowsService
{
    /// <summary>
    /// This class is used to impersonate a user prior to making service calls that may deny authentication using CredSSP.
    /// CREDSSP only supports: 
    /// Windows users who are members of the local Administrators group. return code : WSMANFAULT,code='2150859195' machine='https://localhost:8001/'><f:Message>The client cannot connect to the destination specified in the request. Verify that the service on the destination is running and is accepting requests. Consult the logs and documentation for the WS-Management service running on the destination, most commonly IIS or WinRM. If the destination is the WinRM service, run the following command on the destination to analyze and configure the WinRM service: "winrm quickconfig". </f:Message>
    /// Or:
    /// Windows user who are not members of the local Administrators group and are only advanced users.
    /// Or: 
    /// Local users who are members of the local Administrators group.
    /// So we log on as the Network Service account and impersonate it before making the connection via WSMan.
    /// </summary>
    public class ImpersonateAccount : IDisposable
    {
        private bool _disposed = false;
        private WindowsImpersonationContext _impersonationContext = null;

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LogonUser(string username, string domain, string password, LogonType logonType,
            LogonProvider logonProvider, out IntPtr userToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DuplicateToken(IntPtr token, int impersonationLevel, ref IntPtr duplication);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr userToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool RevertToSelf();
        ~ImpersonateAccount()
        {
            Dispose(false);
        }

        /// <summary>
        /// Impersonation starts in the constructor and lasts until Dispose, so wrap the service
        /// calls in a using block on the same thread.
        /// </summary>
        public ImpersonateAccount()
        {
            #region Get the Network Service account. We dont hardcode the name, rather we get its well known SID, and from there we can get the domain and user name.

            string networkServiceUser, networkServiceDomain;
            // Network Service has no password, so an empty password with a service logon is
            // expected here.
            string networkServicePassword = string.Empty;

            LogonType logonType = LogonType.Service;

            SecurityIdentifier networkServiceSid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
            var networkServiceAccount = networkServiceSid.Translate(typeof(NTAccount)) as NTAccount;
            networkServiceDomain = networkServiceAccount.ToString().Split('\\')[0];
            networkServiceUser = networkServiceAccount.ToString().Split('\\')[1];
            
            #endregion

            IntPtr userToken = IntPtr.Zero;
            IntPtr userTokenDuplication = IntPtr.Zero;

            bool res = LogonUser(networkServiceUser, networkServiceDomain, networkServicePassword,
                logonType, LogonProvider.Default, out userToken);
            
            if (res)
            {
                try
                {
                    // Level 2 makes an impersonation-level token that WindowsIdentity can wrap; a
                    // failure throws from the last Win32 error, and the finally block still closes
                    // the logon token.
                    if (DuplicateToken(userToken, 2, ref userTokenDuplication))
                    {

                        // WindowsIdentity holds its own copy of the token handle, which is why the
                        // finally block below can close both raw handles once impersonation has
                        // started.
                        WindowsIdentity identity = new WindowsIdentity(userTokenDuplication);
                        _impersonationContext = identity.Impersonate();
                    }
                    else
                    {
                        throw new Win32Exception();
                    }
                }

                finally
                {
                    //Close the Token that was duplicated
                    if (!userTokenDuplication.Equals(IntPtr.Zero))
                    {
                        CloseHandle(userTokenDuplication);
                        userTokenDuplication = IntPtr.Zero;
                    }
                    //Close the Token of the logged on user
                    if (!userToken.Equals(IntPtr.Zero))
                    {
                        CloseHandle(userToken);
                        userToken = IntPtr.Zero;
                    }
                }
            }
            else
            {
                // LogonUser failed; no handle was opened, so nothing needs closing before the
                // throw.
                throw new Win32Exception();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only reverts the thread and never disposes the stored context; the guard makes a second
        /// call, or the finalizer after Dispose, do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                RevertToSelf();
                _disposed = true;
            }
        }
    }
}
