using System.Runtime.Versioning;
using System.Security.Principal;

namespace CredsBroker.Shared;

public static class PipeName
{
    /// <summary>
    /// The SID makes the name distinct for each Windows account; a null User throws rather than
    /// yielding a name that other accounts would share.
    /// </summary>
    public static string ForCurrentUser()
    {
        // Elsewhere the pipe is a socket file in the temp folder; the user name keeps it per account.
        if (!OperatingSystem.IsWindows()) return $"creds-broker-{Environment.UserName}";
        var sid = WindowsIdentity.GetCurrent().User
                  ?? throw new InvalidOperationException("WindowsIdentity.User was null; cannot derive pipe name.");
        return $"creds-broker-{sid.Value}";
    }
}
