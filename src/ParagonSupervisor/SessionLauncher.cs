using System.IO;
using System.Runtime.InteropServices;

namespace ParagonSupervisor;

/// <summary>
/// Launching a process for the user from a service session (session 0) only
/// works if you do it *as that user*, on their desktop -- see CreateProcessAsUser
/// here, which is exactly what this file is for.
/// </summary>
static class SessionLauncher
{
    /// <summary>
    /// Launches ParagonWatchdog.exe (which in turn launches ParagonPlayer.exe) into the
    /// user's currently-active desktop session. Returns false with a reason if that
    /// isn't possible right now (nobody logged in on the console, or a step of the
    /// launch failed).
    /// </summary>
    public static bool TryLaunchInActiveSession(string watchdogExePath, string playerExePath, out string error)
    {
        error = "";
        uint sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
        if (sessionId == 0xFFFFFFFF)
        {
            error = "no active console session (nobody is logged in on the physical console right now)";
            return false;
        }

        IntPtr userToken = IntPtr.Zero;
        IntPtr dupToken = IntPtr.Zero;
        IntPtr elevatedToken = IntPtr.Zero;
        IntPtr env = IntPtr.Zero;
        try
        {
            if (!NativeMethods.WTSQueryUserToken(sessionId, out userToken))
            {
                error = $"WTSQueryUserToken failed (Win32 error {Marshal.GetLastWin32Error()})";
                return false;
            }

            // Duplicate into a primary token we can hand to CreateProcessAsUser.
            if (!NativeMethods.DuplicateTokenEx(
                    userToken,
                    NativeMethods.MAXIMUM_ALLOWED,
                    IntPtr.Zero,
                    NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                    NativeMethods.TOKEN_TYPE.TokenPrimary,
                    out dupToken))
            {
                error = $"DuplicateTokenEx failed (Win32 error {Marshal.GetLastWin32Error()})";
                return false;
            }

            // A UAC-protected user's *regular* session token only carries the
            // medium-integrity group set -- the elevated one lives on a *linked*
            // token. CreateProcessAsUser starts a new process entirely from
            // whatever token it's handed, so the limited token would give an
            // unelevated Watchdog. If a linked token exists, launch with *it*
            // instead. On any token that isn't a UAC-limited one this is a no-op,
            // leaving the plain primary token in use.
            elevatedToken = TryGetLinkedElevatedToken(dupToken);
            var launchToken = elevatedToken != IntPtr.Zero ? elevatedToken : dupToken;

            // A process launched with an explicit user token does not automatically
            // receive that user's full environment -- we pass an explicit environment
            // block in Unicode rather than defaulting to the calling SYSTEM context's.
            NativeMethods.CreateEnvironmentBlock(out env, launchToken, false);

            var si = new NativeMethods.STARTUPINFO
            {
                cb = Marshal.SizeOf<NativeMethods.STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
            };
            var pSec = new NativeMethods.SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<NativeMethods.SECURITY_ATTRIBUTES>() };
            var tSec = new NativeMethods.SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<NativeMethods.SECURITY_ATTRIBUTES>() };

            // Quote both paths in lpCommandLine itself rather than passing lpApplicationName
            // too. Command-line-only launching is the standard, unambiguous form; both paths
            // are quoted so the install directory can contain spaces.
            var commandLine = $"\"{watchdogExePath}\" \"{playerExePath}\"";
            string? workingDirectory = Path.GetDirectoryName(watchdogExePath);

            bool ok = NativeMethods.CreateProcessAsUser(
                launchToken,
                null,
                commandLine,
                ref pSec,
                ref tSec,
                false,
                NativeMethods.CREATE_UNICODE_ENVIRONMENT | NativeMethods.CREATE_NEW_CONSOLE,
                env,
                workingDirectory,
                ref si,
                out var pi);

            if (!ok)
            {
                error = $"CreateProcessAsUser failed (Win32 error {Marshal.GetLastWin32Error()})";
                return false;
            }

            NativeMethods.CloseHandle(pi.hProcess);
            NativeMethods.CloseHandle(pi.hThread);
            return true;
        }
        finally
        {
            if (env != IntPtr.Zero) NativeMethods.DestroyEnvironmentBlock(env);
            if (elevatedToken != IntPtr.Zero) NativeMethods.CloseHandle(elevatedToken);
            if (dupToken != IntPtr.Zero) NativeMethods.CloseHandle(dupToken);
            if (userToken != IntPtr.Zero) NativeMethods.CloseHandle(userToken);
        }
    }

    /// <summary>
    /// If <paramref name="primaryToken"/> is a UAC-limited (filtered) token, returns
    /// a duplicate of its linked, fully-elevated counterpart -- or IntPtr.Zero if it
    /// isn't one (token already full-elevated, or plain non-UAC), or on any error.
    /// </summary>
    static IntPtr TryGetLinkedElevatedToken(IntPtr primaryToken)
    {
        try
        {
            int elevationMarshalSize = sizeof(int);
            IntPtr elevationBuffer = Marshal.AllocHGlobal(elevationMarshalSize);
            try
            {
                if (!NativeMethods.GetTokenInformation(
                        primaryToken,
                        NativeMethods.TOKEN_INFORMATION_CLASS.TokenElevationType,
                        elevationBuffer,
                        elevationMarshalSize,
                        out _))
                {
                    return IntPtr.Zero;
                }
                var elevationType = (NativeMethods.TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(elevationBuffer);
                if (elevationType != NativeMethods.TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
                    return IntPtr.Zero;
            }
            finally
            {
                Marshal.FreeHGlobal(elevationBuffer);
            }

            int linkedMarshalSize = IntPtr.Size;
            IntPtr linkedBuffer = Marshal.AllocHGlobal(linkedMarshalSize);
            try
            {
                if (!NativeMethods.GetTokenInformation(
                        primaryToken,
                        NativeMethods.TOKEN_INFORMATION_CLASS.TokenLinkedToken,
                        linkedBuffer,
                        linkedMarshalSize,
                        out _))
                {
                    return IntPtr.Zero;
                }
                var linkedToken = Marshal.ReadIntPtr(linkedBuffer);
                try
                {
                    if (!NativeMethods.DuplicateTokenEx(
                            linkedToken,
                            NativeMethods.MAXIMUM_ALLOWED,
                            IntPtr.Zero,
                            NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
                            NativeMethods.TOKEN_TYPE.TokenPrimary,
                            out var elevatedPrimary))
                    {
                        return IntPtr.Zero;
                    }
                    return elevatedPrimary;
                }
                finally
                {
                    NativeMethods.CloseHandle(linkedToken);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(linkedBuffer);
            }
        }
        catch
        {
            return IntPtr.Zero;
        }
    }
}

static class NativeMethods
{
    public const uint TOKEN_DUPLICATE = 0x0002;
    public const uint TOKEN_QUERY = 0x0008;
    public const uint MAXIMUM_ALLOWED = 0x02000000;

    public const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    public const int CREATE_NEW_CONSOLE = 0x00000010;

    public enum TOKEN_TYPE { TokenPrimary = 1, TokenImpersonation }
    public enum SECURITY_IMPERSONATION_LEVEL { SecurityAnonymous, SecurityIdentification, SecurityImpersonation, SecurityDelegation }

    // TOKEN_INFORMATION_CLASS is huge; only the two values involved in the
    // linked-token lookup are named here.
    public enum TOKEN_INFORMATION_CLASS { TokenElevationType = 18, TokenLinkedToken = 19 }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(
        IntPtr hExistingToken,
        uint dwDesiredAccess,
        IntPtr lpTokenAttributes,
        SECURITY_IMPERSONATION_LEVEL impersonationLevel,
        TOKEN_TYPE tokenType,
        out IntPtr phNewToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(
        IntPtr tokenHandle,
        TOKEN_INFORMATION_CLASS tokenInformationClass,
        IntPtr tokenInformation,
        int tokenInformationLength,
        out int returnLength);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    public static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateProcessAsUser(
        IntPtr hToken,
        string? lpApplicationName,
        string lpCommandLine,
        ref SECURITY_ATTRIBUTES lpProcessAttributes,
        ref SECURITY_ATTRIBUTES lpThreadAttributes,
        bool bInheritHandles,
        int dwCreationFlags,
        IntPtr lpEnvironment,
        string? lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    public enum TOKEN_ELEVATION_TYPE { TokenElevationTypeDefault = 1, TokenElevationTypeFull, TokenElevationTypeLimited }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }
}
