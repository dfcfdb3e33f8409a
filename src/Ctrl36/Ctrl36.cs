/*
 * Runs as a small stub that chooses an installed version folder and then does one of several
 * things. It can start that version on the desktop, hand a command-line action to a helper inside
 * it, seed a first version from a packaged archive, or run as a Windows service that supervises
 * the version's own service executable. Pick reads current.txt and then previous.txt under the
 * versions root, and the desktop, helper and service paths all start from its answer. In service
 * mode, OnStart puts Supervise on a background thread. Supervise runs the child through RunChild,
 * restarts it with back-off, and points current.txt back at the previous version after two
 * failures within two minutes. The child field, shared with Tell and StopChild, is how stop,
 * shutdown and resume lines reach the running version over standard input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public class Ctrl36: ServiceBase {
    /// <summary>
    /// Passed to StartProblem when checking a version folder, and given to every child as
    /// CTRL36_STUB_PROTOCOL.
    /// </summary>
    public const int STUB_PROTOCOL = 1;
    static readonly TimeSpan RevertWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// A child that exits with this code or ExitSwitch is started again at once, without counting
    /// as a failure.
    /// </summary>
    const int ExitHandover = 75;
    const int ExitSwitch = 70;

    /// <summary>
    /// Times of recent failures. Entries older than RevertWindow are dropped after each failure, so
    /// the count only covers the last two minutes.
    /// </summary>
    readonly List<DateTime> failures = new List<DateTime>();
    Process child;                    // the version the service is running
    Thread supervisor;
    volatile bool stopping;
    /// <summary>
    /// Consecutive failures of the same version, fed to BackOff to size the wait before the next
    /// start.
    /// </summary>
    int inARow;
    string lastFailed;

    /// <summary>
    /// CanHandlePowerEvent is what makes OnPowerEvent get called. The service name passed in is
    /// also the event log source used by Log.
    /// </summary>
    public Ctrl36(string name) {
        ServiceName = name;
        CanStop = true;
        CanShutdown = true;
        CanHandlePowerEvent = true;
        AutoLog = true;
    }

    /// <summary>
    /// The first argument picks the mode, case-insensitively. rest holds the arguments after it, so
    /// for "--purge D:\x" rest is {"D:\x"}.
    /// </summary>
    public static int Main(string[] args) {
        string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        string[] rest = new string[Math.Max(0, args.Length - 1)];
        if (args.Length > 1) Array.Copy(args, 1, rest, 0, rest.Length);
        switch (mode) {
            case "": case "--desktop":
                return Desktop();
            case "--service":
                // The full argument list, mode included, is searched for --service-name.
                ServiceBase.Run(new Ctrl36(ServiceNames.ServiceNameIn(args)));
                return 0;
            case "--seed":
                // With no folder given, the seed folder beside this executable is used.
                return Seed(rest.Length > 0 ? rest[0] : Path.Combine(Here(), "seed"));
            case "--after-switch":
                return Hand("CTRL36Setup.exe", new[] {"--after-switch"}, false);
            case "--purge":
                return Hand("CTRL36Setup.exe", new[] {"--purge", rest.Length > 0 ? rest[0] : Here()}, true);
            case "--backup-before-uninstall":
                return Hand("CTRL36Setup.exe", new[] {"--backup-before-uninstall"}, false);
            case "--notify-uninstall":
                return Hand("CTRL36Setup.exe", new[] {"--notify-uninstall"}, false);
            case "--register-tasks":
                return Hand("CTRL36Setup.exe", new[] {"register-after-switch-task", Path.Combine(Here(), "CTRL36.exe")}, false);
            case "--unregister":
                int task = Hand("CTRL36Setup.exe", new[] {"unregister-after-switch-task"}, false);
                int devices = Hand("CTRL36Setup.exe", new[] {"devices", "unregister-task"}, false);
                int fw = Hand("CTRL36Setup.exe", new[] {"firewall", "remove", "java.exe", "8080", "47801"}, false);
                // Returns the first non-zero code in task, devices, firewall order. For example,
                // 0, 3, 5 gives 3, and all three run either way.
                return task != 0 ? task : devices != 0 ? devices : fw;
            case "--stop":
                return Hand("CTRL36Service.exe", new[] {"/stop", args.Length > 1 ? args[1] : "240"}, false);
            default:
                Console.Error.WriteLine("CTRL36.exe: unknown " + args[0]);
                // 64 marks bad usage here and in Seed.
                return 64;
        }
    }

    // The folder this copy runs from.
    static string Here() {
        return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
    }

    // The version to start: current, else previous. Each candidate must be a whole, sealed version folder.
    internal static string Pick(string root, StringBuilder why) {
        foreach (string file in new[] { "current.txt", "previous.txt"}) {
            string version = VersionFolders.ReadPointer(root, file);
            // A missing or unreadable pointer is skipped without adding to why.
            if (version == null) continue;
            string folder = Path.Combine(root, version);
            // NotSealed is only consulted once StartProblem has found nothing. A refusal appends
            // text such as "current.txt 2.1: reason; " so callers can show both attempts.
            string problem = VersionFolders.StartProblem(folder, STUB_PROTOCOL) ?? VersionFolders.NotSealed(folder);
            if (problem == null) return version;
            why.Append(file).Append(' ').Append(version).Append(": ").Append(problem).Append("; ");
        }
        return null;
    }

    // Runs a helper from the bin folder of the version to start and returns its exit code.
    static int Hand(string helper, string[] args, bool purgeWithout) {
        StringBuilder why = new StringBuilder();
        string root = VersionFolders.Root();
        string version = Pick(root, why);
        if (version == null) {
            Console.WriteLine("NO_VERSION\t" + why);
            // Only a purge can go on without a version. It deletes the data folder directly, and
            // every other action fails with 2.
            return purgeWithout ? PlainPurge() : 2;
        }
        string folder = Path.Combine(root, version);
        string exe = Path.Combine(folder, "bin", helper);
        string copy = null;
        if (purgeWithout) {
            // The purge runs from a private copy kept outside the version folder.
            string problem;
            // PrivateCopy reports its reason through problem when it returns null.
            copy = VersionFolders.PrivateCopy(exe, null, out problem);
            if (copy == null) { Console.WriteLine("ERROR\tPURGE_COPY\t" + problem); return 2; }
            exe = copy;
        }
        ProcessStartInfo psi = new ProcessStartInfo(exe, Quote(args)) {
            UseShellExecute = false,
            WorkingDirectory = copy != null ? Path.GetDirectoryName(copy) : folder
        };
        // The helper learns which stub started it through CTRL36_STUB.
        psi.EnvironmentVariables["CTRL36_STUB"] = Path.Combine(Here(), "CTRL36.exe");
        try {
            using (Process p = Process.Start(psi)) {
                p.WaitForExit();
                return p.ExitCode;
            }
        } finally {
            // Runs even if Process.Start throws, so the private copy does not outlive the purge.
            if (copy != null) VersionFolders.RemovePrivateCopy(copy);
        }
    }

    // No version at all: remove the whole data folder with no helper.
    static int PlainPurge() {
        try {
            string programFolder = ServiceNames.DataRoot();
            if (Directory.Exists(programFolder)) Directory.Delete(programFolder, true);
            return 0;
        } catch (Exception e) {
            Console.WriteLine("ERROR\tPURGE\t" + e.Message);
            return 2;
        }
    }

    /// <summary>
    /// Wraps each argument in double quotes and strips trailing backslashes, so a backslash cannot
    /// escape the closing quote. For example, {"--purge", "C:\Data\"} becomes "--purge" "C:\Data".
    /// </summary>
    static string Quote(string[] args) {
        StringBuilder b = new StringBuilder();
        foreach (string a in args) b.Append(b.Length > 0 ? " " : "").Append('"').Append(a.TrimEnd('\\')).Append('"');
        return b.ToString();
    }

    // Starts the version's launcher without the service.
    static int Desktop() {
        StringBuilder why = new StringBuilder();
        string root = VersionFolders.Root();
        string version = Pick(root, why);
        if (version == null) {
            MessageBox.Show("CTRL36 не намира версия за пускане - преинсталирайте програмата.\n\n" + why,
                "CTRL36", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
        string folder = Path.Combine(root, version);
        // start.properties must supply javawExe and launcherJar, and the indexers below throw if
        // either is missing. launcherJvmArgs is optional and becomes empty when absent.
        Dictionary<string, string> s = VersionFolders.ReadKeyValues(Path.Combine(folder, "start.properties"));
        string args;
        s.TryGetValue("launcherJvmArgs", out args);
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(folder, s["javawExe"]),
            (args ?? "") + " -Dlauncher.appRoot=\"" + folder + "\" -Dlauncher.jarLayout=packaged -Dlauncher.mode=desktop -jar \"" + Path.Combine(folder, s["launcherJar"]) + "\"") {
            UseShellExecute = false, WorkingDirectory = folder
        };
        psi.EnvironmentVariables["CTRL36_STUB_PROTOCOL"] = STUB_PROTOCOL.ToString();
        psi.EnvironmentVariables["CTRL36_STUB"] = Path.Combine(Here(), "CTRL36.exe");
        // The launcher is not waited on, so the desktop mode returns 0 as soon as it starts.
        Process.Start(psi);
        return 0;
    }

    protected override void OnStart(string[] args) {
        stopping = false;
        // A background thread keeps OnStart short and does not keep the process alive on its own.
        supervisor = new Thread(Supervise) { IsBackground = true, Name = "CTRL36 version" };
        supervisor.Start();
    }

    // Runs the chosen version, restarts it when it ends, and goes back to the previous version
    // after two failures within two minutes.
    void Supervise() {
        while (!stopping) {
            StringBuilder why = new StringBuilder();
            string root = VersionFolders.Root();
            string version = Pick(root, why);
            if (version == null) {
                Log("No version to start - " + why + "the service manager starts this again.", EventLogEntryType.Error);
                // Ends the whole service process rather than looping with nothing to run.
                Environment.Exit(1);
            }
            string folder = Path.Combine(root, version);
            DateTime started = DateTime.UtcNow;
            int code = RunChild(folder, version);
            // A child that ended because of a stop is neither counted nor restarted.
            if (stopping) return;
            if (code == ExitHandover) { inARow = 0; continue; }
            if (code == ExitSwitch) { inARow = 0; continue; }
            // A run of ten minutes or more, or a different version from the last failure, resets
            // the count to 1. Otherwise it grows, so version 2.1 failing after three minutes with
            // inARow 1 gives 2.
            inARow = DateTime.UtcNow - started >= TimeSpan.FromMinutes(10) || version != lastFailed ? 1 : inARow + 1;
            lastFailed = version;
            failures.Add(DateTime.UtcNow);
            // Failures at 0 s and 90 s leave a count of 2 and lead to the revert check. At 0 s and
            // 150 s, the first one is dropped and the count stays at 1.
            failures.RemoveAll(t => DateTime.UtcNow - t > RevertWindow);
            if (failures.Count >= 2) {
                string previous = VersionFolders.ReadPointer(root, "previous.txt");
                // A revert is only considered when previous.txt names a different version and
                // NotTheStartFilesToRevert finds no objection.
                bool tried = failures.Count >= 2 && previous != null && previous != version
                    && VersionFolders.NotTheStartFilesToRevert(root, version) == null;
                string refused = tried ? VersionFolders.RevertRefused(root, version, previous) : null;
                if (refused != null) {
                    string beside = Path.Combine(root, "stub-revert-refused-" + version + ".txt");
                    // The refusal marker is written only once per version, while the log entry and
                    // back-off repeat on every refusal.
                    if (!File.Exists(beside)) File.WriteAllText(beside, DateTime.UtcNow.ToString("o") + " exit " + code + ", twice within 2 minutes - not back to " + previous + ": " + refused + "\r\n");
                    TimeSpan waitR = VersionFolders.BackOff(inARow);
                    Log("Version " + version + " did not start twice within 2 minutes (exit " + code + ") - not back to " + previous + ": " + refused + "; started again in " + Say(waitR) + ".", EventLogEntryType.Error);
                    failures.Clear();
                    Pause(waitR);
                } else if (tried && VersionFolders.NotSealed(Path.Combine(root, previous)) == null) {
                    // A side marker beside the version folders, not inside either of them.
                    string beside = Path.Combine(root, "stub-reverted-" + version + ".txt");
                    File.WriteAllText(beside, DateTime.UtcNow.ToString("o") + " exit " + code + ", twice within 2 minutes - back to " + previous + "\r\n");
                    // The next loop's Pick reads this pointer and starts the previous version.
                    VersionFolders.WritePointer(root, "current.txt", previous);
                    Log("Version " + version + " did not start twice within 2 minutes (exit " + code + ") - back to " + previous + ".", EventLogEntryType.Error);
                    failures.Clear();
                    inARow = 0;
                } else {
                    TimeSpan wait = VersionFolders.BackOff(inARow);
                    Log("Version " + version + " ended (exit " + code + ") - started again in " + Say(wait) + ".", EventLogEntryType.Warning);
                    Pause(wait);
                }
            } else {
                TimeSpan wait = VersionFolders.BackOff(inARow);
                Log("Version " + version + " ended (exit " + code + ") - started again in " + Say(wait) + ".", EventLogEntryType.Warning);
                Pause(wait);
            }
        }
    }

    static string Say(TimeSpan wait) {
        // For example, 90 s gives "1 min" and 45 s gives "45 s", because whole units are
        // truncated.
        return wait.TotalMinutes >= 1 ? (int) wait.TotalMinutes + " min" : (int) wait.TotalSeconds + " s";
    }

    // Waits in half-second slices so a stop is not held up for the whole wait.
    void Pause(TimeSpan wait) {
        // Also returns early once stopping is set by StopChild.
        DateTime until = DateTime.UtcNow + wait;
        while (!stopping && DateTime.UtcNow < until) Thread.Sleep(500);
    }

    // Runs the version folder's CTRL36Service.exe as a child and logs what it writes.
    int RunChild(string dir, string version) {
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "bin", "CTRL36Service.exe"), "--child --service-name \"" + ServiceName + "\"") {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        psi.EnvironmentVariables["CTRL36_STUB_PROTOCOL"] = STUB_PROTOCOL.ToString();
        psi.EnvironmentVariables["CTRL36_STUB"] = Path.Combine(Here(), "CTRL36.exe");
        Process p = Process.Start(psi);
        // Publishes the running child for Tell and StopChild, which run on service-control
        // threads.
        child = p;
        // Each line the child writes to standard output becomes an Information entry in the event
        // log.
        p.OutputDataReceived += (s, e) => { if (e.Data != null) Log(e.Data, EventLogEntryType.Information); };
        p.BeginOutputReadLine();
        Log("Version " + version + " started (CTRL36Service.exe, PID " + p.Id + ").", EventLogEntryType.Information);
        p.WaitForExit();
        return p.ExitCode;
    }

    void Tell(string line) {
        try {
            Process p = child;
            // Writes only to a live child. Any failure, such as a pipe closed by an exiting child,
            // is ignored.
            if (p != null && !p.HasExited) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }
        } catch (Exception) { }
    }

    void StopChild(string line) {
        // Set before anything else so that Supervise returns instead of restarting the child once
        // it exits.
        stopping = true;
        Process p = child;
        if (p == null || p.HasExited) return;
        // Asks the service manager for 200 seconds, matching the wait below.
        try { RequestAdditionalTime(200000); } catch { }
        Tell(line);
        // A child still running after 200 seconds is killed.
        if (!p.WaitForExit(200000)) { try { p.Kill(); } catch { } }
    }

    protected override void OnStop() { StopChild("STOP"); }
    protected override void OnShutdown() { StopChild("SHUTDOWN"); }

    protected override bool OnPowerEvent(PowerBroadcastStatus status) {
        // Only an automatic resume is passed on, and every power event is accepted.
        if (status == PowerBroadcastStatus.ResumeAutomatic) Tell("RESUMED");
        return true;
    }

    void Log(string message, EventLogEntryType type) {
        // The service name is the event source, and logging errors are swallowed so they cannot
        // stop supervision.
        try { EventLog.WriteEntry(ServiceName, message, type); } catch { }
    }

    // First run only: unpacks the seed folder's version into a sealed version folder and points
    // current.txt at it when no pointer resolves yet.
    static int Seed(string folder) {
        string version = File.ReadAllText(Path.Combine(folder, "version.txt"), Encoding.UTF8).Trim();
        // The name must start with a letter or digit, hold at most 64 letters, digits, dots,
        // underscores or dashes, and contain no "..".
        if (!SafePaths.IsPlainVersion(version)) {
            Console.WriteLine("ERROR\tSEED\tversion.txt names no version");
            return 64;
        }
        string root = VersionFolders.Root();
        Directory.CreateDirectory(root);
        string target = Path.Combine(root, version);
        // An already sealed version folder is kept as it is, and only the pointer step below runs.
        if (VersionFolders.NotSealed(target) != null) {
            // Building in a sibling ".sealing" folder means a half-extracted seed never sits under
            // the version's own name. A leftover stage from an earlier attempt is cleared first.
            string stage = target + ".sealing";
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            VersionFolders.ApplySeal(stage);
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(folder, "seed.zip"))) {
                foreach (ZipArchiveEntry e in zip.Entries) {
                    // Directory entries are skipped, because each file's folder is created as it
                    // is extracted.
                    if (e.FullName.EndsWith("/")) continue;
                    string bad = SafePaths.Unsafe(e.FullName);
                    // One refused entry name discards the whole stage.
                    if (bad != null) { Directory.Delete(stage, true); Console.WriteLine("ERROR\tSEED\t" + e.FullName + " " + bad); return 2; }
                    string path = Path.Combine(stage, e.FullName.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    e.ExtractToFile(path, true);
                }
            }
            // The manifest and its signature come from the seed folder, since Unsafe refuses those
            // names inside the archive.
            File.Copy(Path.Combine(folder, "manifest.json"), Path.Combine(stage, "manifest.json"), true);
            File.Copy(Path.Combine(folder, "manifest.sig"), Path.Combine(stage, "manifest.sig"), true);
            // Published whole or not at all.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(stage, target);
        }
        // An existing pointer is left alone, even when it names another version.
        if (VersionFolders.ReadPointer(root, "current.txt") == null) VersionFolders.WritePointer(root, "current.txt", version);
        Console.WriteLine("SEEDED\t" + version);
        return 0;
    }
}

public static class ServiceNames {
    public const string OldServiceName = "MarketManagementSystem";
    public const string NewServiceName = "CTRL36";

    // The name after --service-name, else the old one.
    public static string ServiceNameIn(string[] args) {
        // Scans the arguments in pairs. A blank value after --service-name is skipped, and the
        // flag is matched in any case.
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i].Equals("--service-name", StringComparison.OrdinalIgnoreCase) && args[i + 1].Trim().Length > 0)
                return args[i + 1].Trim();
        return OldServiceName;
    }

    public static string InstalledServiceName() {
        try {
            ServiceController[] all = ServiceController.GetServices();
            // The new name wins when both services exist. If neither is found, or listing the
            // services throws, the new name is returned.
            foreach (string name in new[] { NewServiceName, OldServiceName })
                foreach (ServiceController c in all)
                    if (c.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase)) return name;
        } catch {
        }
        return NewServiceName;
    }

    public static string DataRoot() {
        string common = Environment.GetEnvironmentVariable("ProgramData");
        // Falls back to the common application data folder when the ProgramData variable is unset
        // or empty.
        if (string.IsNullOrEmpty(common)) common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return ProgramFolderIn(common);
    }

    // The old service's folder when it exists, else the new one.
    public static string ProgramFolderIn(string parent) {
        string oldFolder = Path.Combine(parent, OldServiceName);
        return Directory.Exists(oldFolder) ? oldFolder : Path.Combine(parent, NewServiceName);
    }

    public static bool IsTheRealDataRoot(string dataRoot) {
        string common = ProgramFolderIn(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        // The comparison resolves full paths, ignores case and trailing backslashes, and takes the
        // common folder from the special-folder lookup rather than the ProgramData variable.
        return string.Equals(Path.GetFullPath(dataRoot).TrimEnd('\\'), Path.GetFullPath(common).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
}
