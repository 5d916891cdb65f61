using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CredsBroker.Shared;

/// <summary>
/// Verifies, right after connecting to the broker's named pipe, that the pipe is actually served
/// by a broker – not by an impostor sitting on the same well-known, per-user pipe name claimed
/// ahead of the real broker.
///
/// On Windows GetNamedPipeServerProcessId asks the kernel for the pid of the server end; the image
/// file name of that process must be one of the broker's known executable names.
/// </summary>
public static class PipeServerCheck
{
    /// <summary>
    /// Compared case-insensitively against the image's file name alone, without its directory.
    /// </summary>
    static readonly string[] BrokerImageNames = ["creds-broker.exe", "CredsBroker.exe"];

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Checks the connected pipe's server process. Returns <c>null</c> when the server is plausibly
    /// the broker (or when we are not on Windows / the check is disabled), or a human-readable
    /// problem string that the caller fails the connect with. <c>CREDS_PIPE_SERVER_CHECK=off</c>
    /// turns the check into a no-op.
    /// </summary>
    public static string? Verify(NamedPipeClientStream pipe)
    {
        // Off Windows there is no server-pid lookup, so the check passes by returning null.
        if (!OperatingSystem.IsWindows())
            return null;
        // Only the value "off", in any casing, disables the check; an unset variable or any other
        // value leaves it on.
        if (string.Equals(Environment.GetEnvironmentVariable("CREDS_PIPE_SERVER_CHECK"), "off",
                StringComparison.OrdinalIgnoreCase))
            return null;
        return VerifyWindows(pipe);
    }

    [SupportedOSPlatform("windows")]
    static string? VerifyWindows(NamedPipeClientStream pipe)
    {
        // The raw handle is borrowed from the stream, which must stay open and connected for the
        // duration of this call.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverPid))
        {
            // The last error is read straight after the failed call, before another call can
            // overwrite it.
            var why = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return $"broker pipe server could not be identified (GetNamedPipeServerProcessId failed: {why})";
        }
        // When the pid matches this process, the server end is in this process and there is no
        // other image to inspect.
        if (serverPid == (uint)Environment.ProcessId)
            return null; // in-process pipe (e.g. tests): the client and the server are this process.

        var imagePath = ImagePath(serverPid);
        // A server process that has exited or cannot be opened fails the check instead of being
        // let through.
        if (imagePath is null)
            return $"broker pipe server pid {serverPid} could not be identified";
        var fileName = Path.GetFileName(imagePath);
        if (!BrokerImageNames.Any(n => string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase)))
            return $"broker pipe is served by an unexpected process (pid {serverPid}, {imagePath}); refusing to send the request. "
                   + "Stop that process and restart creds-broker (see docs/23-troubleshooting.md#pipe-served-by-an-unexpected-process).";
        return null;
    }

    /// <summary>Image path of <paramref name="pid"/>, or <c>null</c> if the process is gone / unreadable.</summary>
    [SupportedOSPlatform("windows")]
    static string? ImagePath(uint pid)
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
        // Limited-information access is enough for QueryFullProcessImageNameW and needs fewer
        // rights than full query access.
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, inherit: false, pid);
        if (h == nint.Zero)
            return null;
        try
        {
            var buf = new char[1024]; // MAX_PATH is 260; the extended-length limit is 32767
            var size = buf.Length;
            // size goes in as the buffer length and comes back as the number of characters
            // written, excluding the terminating null. A path longer than the buffer makes the
            // call fail and yields null.
            return QueryFullProcessImageNameW(h, 0, buf, ref size) ? new string(buf, 0, size) : null;
        }
        finally
        {
            // Runs on both the success and the failure path, so the process handle is always
            // closed.
            CloseHandle(h);
        }
    }
}
