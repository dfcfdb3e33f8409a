using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

/// <summary>
/// What the installer configures: the permissions of the data folder and the preshutdown
/// timeout of a registered service.
/// </summary>
public static class ServiceSetup {

    /// <summary>Closes the data tree to other Windows users: SYSTEM, the administrators and the
    /// service keep full control; the users may traverse, read the tokens directory and read
    /// and start the programs of the app tree. keepMe keeps the current user in with full
    /// control. Returns 0, or 2 when a step failed.</summary>
    public static int SecureData(string folder, bool keepMe) {
        // The folder to secure: the one given, otherwise the data root.
        string root = folder ?? ServiceNames.DataRoot();
        string agent = Path.Combine(root, "agent");
        string tokens = Path.Combine(agent, "app");
        string app = Path.Combine(root, "app");
        // Creating the tokens directory also creates the agent folder and the root, so the icacls
        // steps on those paths find them; the app tree gets its steps only when it exists.
        Directory.CreateDirectory(tokens);
        string icacls = Path.Combine(Environment.SystemDirectory, "icacls.exe");
        // The root without inheritance, then every entry beside the app tree reset, then the
        // agent's branch traversable and the tokens directory readable for the users, then
        // the app tree readable for them.
        string me = keepMe ? " *" + WindowsIdentity.GetCurrent().User.Value + ":(OI)(CI)F" : "";
        List<string> steps = new List<string> {
            Quote(root) +
            " /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-5-19:(OI)(CI)F" + me +
            " *S-1-5-32-545:(X) /C /Q"
        };
        // Reset every direct child outside the app tree separately instead of /T over the root.
        foreach (string entry in Directory.GetFileSystemEntries(root)) {
            // The app tree is left out of the recursive reset because its own two steps below set
            // its permissions. Windows names are case-insensitive, hence the ignore-case
            // comparison.
            if (!string.Equals(Path.GetFileName(entry), "app", StringComparison.OrdinalIgnoreCase))
                steps.Add(Quote(entry) + " /reset /T /C /Q");
        }
        // These grants come after the resets, because resetting the agent folder as a direct child
        // of the root would drop them.
        steps.Add(Quote(agent) + " /grant:r *S-1-5-32-545:(X) /C /Q");
        steps.Add(Quote(tokens) + " /grant:r *S-1-5-32-545:(OI)(CI)RX /C /Q");
        if (Directory.Exists(app)) {
            // Without /T this resets only the app folder itself, so it inherits from the root; the
            // next grant then lets the users read and run everything below it.
            steps.Add(Quote(app) + " /reset /C /Q");
            steps.Add(Quote(app) + " /grant:r *S-1-5-32-545:(OI)(CI)RX /C /Q");
        }
        int failed = 0;
        foreach (string arguments in steps) {
            Process p = Process.Start(new ProcessStartInfo {
                FileName = icacls, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            });
            // The output is read before waiting, so the child never blocks on a full pipe.
            string reading = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Console.WriteLine("icacls " + arguments + " -> " + p.ExitCode + (reading.Trim().Length > 0 ? " " + reading.Trim() : ""));
            // A failed step does not stop the later ones; it is only counted, and any failure
            // makes the result 2.
            if (p.ExitCode != 0) failed++;
        }
        // Logging is best effort; a missing event source must not change the result.
        try { EventLog.WriteEntry(ServiceNames.InstalledServiceName(), failed == 0 ? "The data folder " + root + " is closed to other Windows users (SYSTEM, Administrators and the service only; the till's program readable)." : "Closing the data folder " + root + " to other Windows users: " + failed + " of " + steps.Count + " steps failed.", failed == 0 ? EventLogEntryType.Information : EventLogEntryType.Warning); } catch { }
        return failed == 0 ? 0 : 2;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServicePreshutdownInfo {
        /// <summary>
        /// This is the only field of SERVICE_PRESHUTDOWN_INFO, a 32-bit timeout in milliseconds.
        /// </summary>
        public int TimeoutMillis;
    }
    private static string Quote(string path) {
        // A trailing backslash would escape the closing quote on the command line.
        return "\"" + path.TrimEnd('\\') + "\"";
    }
    /// <summary>
    /// Only the rights the change needs are requested: connecting to the manager and changing the
    /// service's configuration.
    /// </summary>
    private const int ScManagerConnect = 0x00000001;
    private const int ServiceChangeConfig = 0x00000002;
    private const int ServiceConfigPreshutdownInfo = 7;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string machineName, string databaseName, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref ServicePreshutdownInfo info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>Sets the preshutdown timeout of a registered service. Returns 0, or 2 when it
    /// fails.</summary>
    public static int SetPreshutdownTimeout(string serviceName, int millis) {
        IntPtr manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero) { Console.WriteLine("OpenSCManager failed: " + Marshal.GetLastWin32Error()); return 2; }
        try {
            IntPtr service = OpenService(manager, serviceName, ServiceChangeConfig);
            if (service == IntPtr.Zero) { Console.WriteLine("OpenService " + serviceName + " failed: " + Marshal.GetLastWin32Error()); return 2; }
            try {
                ServicePreshutdownInfo info = new ServicePreshutdownInfo { TimeoutMillis = millis };
                if (!ChangeServiceConfig2(service, ServiceConfigPreshutdownInfo, ref info)) {
                    Console.WriteLine("ChangeServiceConfig2 failed: " + Marshal.GetLastWin32Error());
                    return 2;
                }
                Console.WriteLine("The preshutdown timeout of " + serviceName + " is " + millis + " ms.");
                // Integer division: 180000 ms is logged as 180 s, 1500 ms as 1 s.
                try { EventLog.WriteEntry(serviceName, "At a shutdown Windows now waits up to " + (millis / 1000) + " s for the ordered stop (the services in order, then postgres).", EventLogEntryType.Information); } catch { }
                return 0;
            } finally {
                // The service handle is closed before the manager handle, and also on the early
                // returns.
                CloseServiceHandle(service);
            }
        } finally {
            CloseServiceHandle(manager);
        }
    }
}
