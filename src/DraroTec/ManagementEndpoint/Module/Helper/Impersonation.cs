using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    /// <summary>
    /// Represents an impersonation session.
    /// </summary>
    public class Impersonation
    {
        /// <summary>
        /// Run the given action as the given user.
        /// </summary>
        /// <param name="callback">Callback to be invoked while impersonated.</param>
        /// <param name="username">User name, which may include its domain in either domain\user or user@domain syntax</param>
        /// <param name="domain">Explicit domain name of the account, or null to imply that the domain is already included in username</param>
        /// <param name="password">User's credentials</param>
        public void ExecuteAs(Action callback, string username, string domain, string password)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException();
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentException("username is required", nameof(username));
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("password is required", nameof(password));

            // Call the Windows API LogonUser method to obtain a token for the desired user.
            SafeAccessTokenHandle token;
            // An empty domain is passed as null, so LogonUser can take the domain from a
            // user@domain name.
            if (!LogonUser(username, domain?.Length == 0 ? null : domain, password, LogonType.Interactive, LogonProvider.Default, out token))
            {
                if(domain?.Length == 0)
                {
                    // With an empty domain, a second attempt passes "" explicitly; a
                    // Win32Exception carries the last error from this call.
                    if(!LogonUser(username, "", password, LogonType.Interactive, LogonProvider.Default, out token))
                    {
                        throw new System.ComponentModel.Win32Exception();
                    }
                }
                else
                {
                    throw new System.ComponentModel.Win32Exception();
                }
            }
            using (token)
            {
                WindowsIdentity.RunImpersonated(token, callback);
            }
        }

        #region Native methods

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, LogonType dwLogonType, LogonProvider dwLogonProvider, out SafeAccessTokenHandle hToken);

        #endregion Native methods
    }

    internal enum LogonType
    {
        /// <summary>
        /// The numbers must equal the Win32 LOGON32_LOGON_* values passed to LogonUser.
        /// </summary>
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkCleartext = 8,
        NewCredentials = 9
    }

    internal enum LogonProvider
    {
        Default = 0,
        WinNT35 = 1,
        WinNT40 = 2,
        WinNT50 = 3
    }
}

/// <summary>
/// Checks credentials by trying an interactive logon. Only the success flag is returned, and the
/// token handle is closed at once.
/// </summary>
internal class LogonValidator
{
    private const int LOGON32_LOGON_INTERACTIVE = 2;
    private const int LOGON32_PROVIDER_DEFAULT = 0;

    [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
    private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

    public bool TryLogon(string username, string domain, string password)
    {
        IntPtr token = IntPtr.Zero;
        try
        {
            return LogonUser(username, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token);
        }
        catch
        {
            // Catches only managed exceptions such as a failed P/Invoke load; a failed logon
            // returns false directly.
            return false;
        }
        finally
        {
            new SafeAccessTokenHandle(token).Dispose();
        }
    }
}
