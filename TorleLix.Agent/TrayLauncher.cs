using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TorriTec.Observability;

namespace TorleLix.Agent
{
    /// <summary>
    /// Starts the tray program, installed beside the service, in the session of the user at the console, when it
    /// does not run there yet. Without a console session (Mono, a server nobody is logged on to) it only logs.
    /// </summary>
    internal static class TrayLauncher
    {
        private const string TrayFileName = "TorleLix.Tray.exe";
        private const uint NoSession = 0xFFFFFFFF;

        public static void EnsureRunningInConsoleSession()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(TrayLauncher).Assembly.Location), TrayFileName);
            if (!File.Exists(path))
            {
                TorriTecLog.Information("Tray program not installed at {Path}; not started", path);
                return;
            }
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Type.GetType("Mono.Runtime") != null)
            {
                TorriTecLog.Information("No Windows console session here; tray program not started");
                return;
            }
            var session = WTSGetActiveConsoleSessionId();
            if (session == NoSession)
            {
                TorriTecLog.Information("Nobody is logged on at the console; tray program not started");
                return;
            }
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(TrayFileName)))
            {
                if (process.SessionId == session) return;
            }
            try
            {
                if (!WTSQueryUserToken(session, out var token)) throw new Win32Exception();
                try
                {
                    var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), lpDesktop = @"winsta0\default" };
                    if (!CreateProcessAsUser(token, path, null, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero,
                        Path.GetDirectoryName(path), ref startup, out var info))
                    {
                        throw new Win32Exception();
                    }
                    CloseHandle(info.hProcess);
                    CloseHandle(info.hThread);
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            catch (Win32Exception ex)
            {
                TorriTecLog.Warning("Tray program could not be started in session {Session}: {Error}", session, ex.Message);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }
    }
}
