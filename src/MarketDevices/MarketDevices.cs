using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

// CTRL36 driver inspector/fixer for serial and USB devices that have no
// working driver.
//
// A fiscal printer may show up as a COM port or a USB serial bridge with a
// driver problem code. This tool finds such devices, reads their COM port
// from the registry, restarts them, lets PnP stage the bundled drivers and,
// when devices are still missing one, asks Windows Update by hardware id.
//
// "list" changes nothing. "fix" must run as SYSTEM or an administrator.
//
// Output, one record per line:
//   DEVICE <id> \t <name> \t <manufacturer> \t <class> \t <service>
//          \t <problem> \t <comPort> \t <hardwareIds> \t <compatibleIds>
//   OUT <pnputil output>
//   STAGED <exit code>
//   WU_FOUND / WU_SKIPPED / WU_INSTALLED / WU_NONE / WU_ERROR
//   RESTARTED <id> \t <exit code>
//   REMAINING <id> \t <problem> \t <name>
//   RUN <command> \t timeout | <error>
//   ERROR <code> \t <text>
public static class MarketDevices
{
    // Configuration manager error codes that mean the device has no working
    // driver.
    static readonly HashSet<int> NoDriver = new HashSet<int> { 1, 10, 18, 28, 31, 37, 39 };

    // Compatible ids of USB device classes that are never a fiscal device.
    static readonly string[] NotOurs =
    {
        "USB\\CLASS_01", // audio
        "USB\\CLASS_03", // human interface device - keyboards, scanners
        "USB\\CLASS_08", // storage
        "USB\\CLASS_09", // USB hub
        "USB\\CLASS_0B", // smart card reader
        "USB\\CLASS_0E", // video - webcams
        "USB\\CLASS_E0", // wireless controller
        "USB\\USB20_HUB",
        "USB\\USB30_HUB",
    };

    // Where the driver task lives and what it is called.
    const string TaskFolder = "\\CTRL36";
    const string TaskName = "Device drivers";

    // The task runs as SYSTEM. Administrators and SYSTEM get FullControl;
    // authenticated users only Read and Execute - enough to run it, nothing
    // for a standard user to delete or rewrite.
    const string TaskSddl = "D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)";

    // Kernel-PnP event 411: a device ran into a problem while being configured.
    const string ProblemEvents =
        "<QueryList><Query Id=\"0\" Path=\"Microsoft-Windows-Kernel-PnP/Configuration\">" +
        "<Select Path=\"Microsoft-Windows-Kernel-PnP/Configuration\">*[System[(EventID=411)]]</Select>" +
        "</Query></QueryList>";

    public static int Main(string[] args)
    {
        // Device names come out as UTF-8 without a leading byte-order mark ahead of the first
        // record.
        Console.OutputEncoding = new UTF8Encoding(false);
        if (args.Length < 1) {
            Console.Error.WriteLine("usage: MarketDevices.exe list | fix <driversDir> " +
                "| register-task <exe> <driversDir> | unregister-task | run-task [seconds]");
            // Exit codes: 64 usage, 5 no rights, 1 failure, 2 no task, 3 task still running.
            return 64;
        }
        try {
            switch (args[0]) {
                case "list":
                    foreach (var d in Devices()) Console.WriteLine(d.Line());
                    return 0;
                case "fix":
                    return Fix(args.Length > 1 ? args[1] : null);
                case "register-task":
                    return args.Length < 3
                        ? Error("USAGE", "register-task <exe> <driversDir>", 64)
                        : RegisterTask(args[1], args[2]);
                case "unregister-task":
                    return UnregisterTask();
                case "run-task":
                    // A non-numeric timeout makes int.Parse throw, which ends as FAILED with exit
                    // 1.
                    return RunTask(args.Length > 1 ? int.Parse(args[1]) : 120);
                default:
                    return Error("USAGE", "unknown command " + args[0], 64);
            }
        } catch (UnauthorizedAccessException e) {
            // Access failures share exit code 5 with the explicit administrator checks.
            return Error("ACCESS", e.Message, 5);
        } catch (Exception e) {
            return Error("FAILED", e.GetType().Name + ": " + e.Message, 1);
        }
    }

    static List<Device> Devices()
    {
        var result = new List<Device>();
        // Every PnP entity is read, and filtering happens in Ours rather than in the query.
        using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity")) {
            using (var all = searcher.Get()) {
                foreach (ManagementBaseObject o in all) {
                    var d = new Device {
                        Id = Text(o, "DeviceID"),
                        Name = Text(o, "Name"),
                        Manufacturer = Text(o, "Manufacturer"),
                        PnpClass = Text(o, "PNPClass"),
                        Service = Text(o, "Service"),
                        Problem = Number(o, "ConfigManagerErrorCode"),
                        HardwareIds = Texts(o, "HardwareID"),
                        CompatibleIds = Texts(o, "CompatibleID"),
                    };
                    // The port name is read before filtering because Ours looks at it for
                    // Bluetooth devices.
                    d.ComPort = PortName(d);
                    if (!Ours(d)) continue;
                    result.Add(d);
                }
            }
        }
        return result;
    }

    // The ports class is what a fiscal printer reports. Other devices count
    // only on the USB, FTDI, Bluetooth or ACPI serial buses, and not when
    // they belong to a USB class such as keyboards, cameras or storage.
    static bool Ours(Device d)
    {
        var id = d.Id.ToUpperInvariant();
        bool ports = string.Equals(d.PnpClass, "Ports", StringComparison.OrdinalIgnoreCase);
        bool bus = id.StartsWith("USB\\") || id.StartsWith("FTDIBUS\\")
                || id.StartsWith("BTHENUM\\") || id.StartsWith("ACPI\\PNP0501");
        if (!ports && !bus) return false;
        // A device of the ports class is accepted before the USB class exclusions below are
        // applied.
        if (ports) return true;
        if (id.StartsWith("USB\\ROOT_HUB")) return false;
        foreach (var c in d.CompatibleIds) {
            string up = c.ToUpperInvariant();
            foreach (var not in NotOurs)
                if (up.StartsWith(not)) return false;
        }
        // A Bluetooth device without a port name has nothing to write to.
        if (id.StartsWith("BTHENUM\\") && d.ComPort.Length <= 0)
            return ComInName.IsMatch(d.Name);
        return true;
    }

    static string PortName(Device d)
    {
        try {
            // The device id goes straight into the registry path; a missing key, a non-COM value
            // or any error falls back to the name.
            using (var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Enum\" + d.Id + @"\Device Parameters")) {
                var name = key == null ? null : key.GetValue("PortName") as string;
                if (!string.IsNullOrEmpty(name) && name.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        } catch (Exception) {
        }
        var match = ComInName.Match(d.Name);
        // "(com8)" in the name gives "COM8"; no match gives "", never null.
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
    }

    static int Fix(string driversDir)
    {
        var log = new List<string>();
        // The check comes before anything is logged, so a refused fix leaves the previous
        // last-fix.txt in place.
        if (!IsAdministrator())
            return Error("ADMIN", "fix needs SYSTEM or administrator rights", 5);

        log.Add("START\t" + DateTime.Now.ToString("s"));
        bool restarted = false;

        var restarts = ReadRestarts();

        // Only serial devices that have a driver problem and already a service bound are
        // restarted; the rest are left to staging and Windows Update.
        foreach (Device d in Devices().FindAll(x => x.NeedsDriver && x.Service.Length > 0 && IsSerial(x))) {
            // A device that keeps failing would never settle. An attempt that
            // did not work waits - once every fifteen minutes at most.
            if (restarts.TryGetValue(d.Id, out var earlier) && DateTime.UtcNow - earlier < TimeSpan.FromMinutes(15)) {
                log.Add("RESTART_SKIPPED\t" + Clean(d.Id) + "\trecent");
                continue;
            }
            // The stamp is saved before pnputil runs, so an attempt that hangs or is cut off still
            // counts toward the fifteen minutes.
            restarts[d.Id] = DateTime.UtcNow;
            WriteRestarts(restarts);
            int code = Run(PnpUtil(), "/restart-device \"" + d.Id + "\"", 60, log);
            // When the restart fails, the device is removed; the /scan-devices further down
            // enumerates it again.
            if (code != 0)
                code = Run(PnpUtil(), "/remove-device \"" + d.Id + "\"", 60, log);
            // A code of -1 means pnputil timed out or could not be started.
            log.Add("RESTARTED\t" + Clean(d.Id) + "\t" + code);
            restarted = true;
        }

        // pnputil runs only when at least one .inf exists somewhere below the directory.
        if (!string.IsNullOrEmpty(driversDir) && Directory.Exists(driversDir)
                && Directory.GetFiles(driversDir, "*.inf", SearchOption.AllDirectories).Length > 0) {
            int code = Run(PnpUtil(),
                "/add-driver \"" + Path.Combine(driversDir, "*.inf") + "\" /subdirs /install", 600, log);
            log.Add("STAGED\t" + code);
        } else {
            log.Add("STAGED\tnone");
        }

        // This query runs again after staging, and now takes any device with a driver problem, not
        // only the serial ones.
        var missing = Devices().FindAll(x => x.NeedsDriver);
        if (missing.Count > 0)
            WindowsUpdate(missing, log);

        if (missing.Count > 0 || restarted) Run(PnpUtil(), "/scan-devices", 120, log);

        foreach (Device d in Devices().FindAll(x => x.NeedsDriver))
            log.Add("REMAINING\t" + Clean(d.Id) + "\t" + d.Problem + "\t" + Clean(d.Name));

        log.Add("END\t" + DateTime.Now.ToString("s"));
        // A failing log write is swallowed; the console still gets every line.
        WriteLog(log);
        foreach (string line in log) Console.WriteLine(line);
        // The result is 0 even when devices remain; the REMAINING lines carry the outcome.
        return 0;
    }

    static void WindowsUpdate(List<Device> missing, List<string> log)
    {
        // Hardware and compatible ids go into one set, compared without regard to case.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Device d in missing) {
            foreach (string id in d.HardwareIds) wanted.Add(id);
            foreach (string id in d.CompatibleIds) wanted.Add(id);
        }
        try {
            // An unregistered ProgID leaves CreateInstance with null; the exception ends in
            // WU_ERROR and the fix goes on.
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session"));
            session.ClientApplicationID = "CTRL36";
            dynamic searcher = session.CreateUpdateSearcher();
            searcher.ServerSelection = 2; // external service, Windows Update
            searcher.Online = true;
            // All uninstalled drivers are fetched and then filtered here by their exact
            // DriverHardwareID.
            dynamic results = searcher.Search("IsInstalled=0 and Type='Driver'");
            dynamic apply = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"));
            foreach (dynamic update in (System.Collections.IEnumerable)results.Updates) {
                string hardwareId = update.DriverHardwareID as string;
                if (string.IsNullOrEmpty(hardwareId) || !wanted.Contains(hardwareId)) continue;
                // A licence is never accepted here; such updates are only logged.
                if (!(bool)update.EulaAccepted) {
                    log.Add("WU_SKIPPED\t" + Clean(hardwareId) + "\t" + Clean((string)update.Title) + "\tlicence");
                    continue;
                }
                apply.Add(update);
                log.Add("WU_FOUND\t" + Clean(hardwareId) + "\t" + Clean((string)update.Title));
            }
            // When nothing matches, nothing is downloaded.
            if (apply.Count == 0) {
                log.Add("WU_NONE");
                return;
            }
            dynamic downloader = session.CreateUpdateDownloader();
            downloader.Updates = apply;
            downloader.Download();
            dynamic installer = session.CreateUpdateInstaller();
            installer.Updates = apply;
            dynamic result = installer.Install();
            // A required reboot is only reported, never performed.
            log.Add("WU_INSTALLED\t" + (int)result.ResultCode + "\t" + ((bool)result.RebootRequired ? "reboot" : ""));
        } catch (Exception e) {
            log.Add("WU_ERROR\t" + Clean(e.Message));
        }
    }

    static bool IsSerial(Device d)
    {
        // A fiscal printer surfaces in more than one way: the ports class
        // outright, or a plain USB CDC modem while Windows does not
        // recognise it.
        if (string.Equals(d.PnpClass, "Ports", StringComparison.OrdinalIgnoreCase)) return true;
        // This is the CDC class 02 with subclass 02 mentioned above.
        foreach (var c in d.CompatibleIds)
            if (c.ToUpperInvariant().StartsWith("USB\\CLASS_02&SUBCLASS_02")) return true;
        // Services of common serial bridges - most fiscal printers speak
        // through one of these.
        switch (d.Service.ToLowerInvariant()) {
            case "usbser":
            case "ftser2k":
            case "ser2pl":
            case "silabser":
                return true;
            default:
                // A prefix match: any service name that starts with ch341ser counts.
                return d.Service.ToLowerInvariant().StartsWith("ch341ser");
        }
    }

    static string PnpUtil()
    {
        // Under an x86 process on x64 Windows, System32 redirects to the
        // 32-bit folder; Sysnative reaches the real one.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string here = Path.Combine(windows, Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem
            ? "System32" : "Sysnative");
        return Path.Combine(here, "pnputil.exe");
    }

    static int Run(string exe, string arguments, int timeoutSeconds, List<string> log)
    {
        try {
            var psi = new ProcessStartInfo(exe, arguments) {
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true
            };
            using (var p = Process.Start(psi)) {
                // Both pipes are drained while the process runs, so a child that fills one pipe
                // cannot stall WaitForExit.
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(timeoutSeconds * 1000)) {
                    // Kill ends only this process and returns -1, the same code as a failed start;
                    // the RUN line tells the two apart.
                    p.Kill();
                    log.Add("RUN\t" + Path.GetFileName(exe) + " " + arguments + "\ttimeout");
                    return -1;
                }
                // stdout comes first and stderr after it, so their lines are not interleaved.
                string output = stdout.Result + stderr.Result;
                // The split is on '\n' alone; Clean turns the leftover '\r' into a space.
                foreach (string line in output.Split('\n')) if (line.Trim().Length > 0) log.Add("OUT\t" + Clean(line));
                return p.ExitCode;
            }
        } catch (Exception e) {
            log.Add("RUN\t" + Path.GetFileName(exe) + "\t" + Clean(e.Message));
            return -1;
        }
    }

    static string LogFile()
    {
        // Machine-wide: the elevated task and the installer must agree on it.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CTRL36-Devices", "last-fix.txt");
    }

    // Kept beside the log.
    static string RestartsFile()
    {
        return Path.Combine(Path.GetDirectoryName(LogFile()), "restarts.txt");
    }

    static Dictionary<string, DateTime> ReadRestarts()
    {
        var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        try {
            if (File.Exists(RestartsFile())) {
                foreach (string line in File.ReadAllLines(RestartsFile(), Encoding.UTF8)) {
                    string[] p = line.Split('\t');
                    // Malformed lines are skipped, and for a repeated id the later line wins.
                    if (p.Length != 2) continue;
                    long ticks;
                    if (!long.TryParse(p[1], out ticks)) continue;
                    result[p[0]] = new DateTime(ticks, DateTimeKind.Utc);
                }
            }
        } catch (Exception) {
        }
        return result;
    }

    static void WriteRestarts(Dictionary<string, DateTime> restarts)
    {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(RestartsFile()));
            var lines = new List<string>();
            foreach (KeyValuePair<string, DateTime> kv in restarts) {
                // An entry older than a day no longer matters.
                if (DateTime.UtcNow - kv.Value < TimeSpan.FromDays(1))
                    lines.Add(kv.Key + "\t" + kv.Value.Ticks);
            }
            // The file is rewritten whole each time; if the write fails the restart still happens,
            // but the next run will not see its stamp.
            File.WriteAllLines(RestartsFile(), lines.ToArray(), new UTF8Encoding(false));
        } catch (Exception) {
        }
    }

    static void WriteLog(List<string> log)
    {
        try {
            string file = LogFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Each run overwrites the file, so only the latest fix is kept.
            File.WriteAllLines(file, log.ToArray(), new UTF8Encoding(false));
        } catch (Exception) {
        }
    }

    // On every Kernel-PnP problem event and at every boot. The fix runs as
    // SYSTEM; a run while another is still going is ignored.
    static int RegisterTask(string exe, string driversDir)
    {
        if (!IsAdministrator())
            return Error("ADMIN", "register-task needs administrator rights", 5);
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        service.Connect();
        dynamic folder;
        try {
            // GetFolder throws when the folder does not exist, and that is when it gets created.
            folder = service.GetFolder(TaskFolder);
        } catch (Exception) {
            dynamic root = service.GetFolder("\\");
            folder = root.CreateFolder(TaskFolder, Type.Missing);
        }
        dynamic task = service.NewTask(0);
        task.RegistrationInfo.Description = "CTRL36: installs drivers for USB/serial devices (fiscal printers) that have none.";
        // S-1-5-18 is LocalSystem.
        task.Principal.UserId = "S-1-5-18";
        task.Principal.LogonType = 5; // TASK_LOGON_SERVICE_ACCOUNT
        task.Principal.RunLevel = 1;  // highest available
        task.Settings.MultipleInstances = 2; // ignore new - a run already going is enough
        task.Settings.ExecutionTimeLimit = "PT30M";
        task.Settings.DisallowStartIfOnBatteries = false;
        task.Settings.StopIfGoingOnBatteries = false;
        // A start that was missed, for example while the machine was off, runs as soon as it can.
        task.Settings.StartWhenAvailable = true;
        task.Settings.AllowDemandStart = true;
        dynamic problem = task.Triggers.Create(0); // event
        problem.Subscription = ProblemEvents;
        problem.Delay = "PT30S";
        dynamic boot = task.Triggers.Create(8); // boot
        boot.Delay = "PT2M";
        dynamic action = task.Actions.Create(0);
        action.Path = exe;
        // The trailing backslash is trimmed because "C:\drivers\" would turn the closing \" into a
        // literal quote on the command line.
        action.Arguments = "fix \"" + driversDir.TrimEnd('\\') + "\"";
        // 6 = create or update.
        dynamic reg = folder.RegisterTaskDefinition(TaskName, task, 6, "SYSTEM", null, 5, TaskSddl);
        // Runs once right away.
        reg.Run(null);
        Console.WriteLine("REGISTERED\t" + TaskFolder + "\\" + TaskName);
        return 0;
    }

    static int UnregisterTask()
    {
        if (!IsAdministrator())
            return Error("ADMIN", "unregister-task needs administrator rights", 5);
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        service.Connect();
        try {
            dynamic folder = service.GetFolder(TaskFolder);
            // Any failure, including a task that is not there, is swallowed, so this always prints
            // UNREGISTERED and exits 0.
            folder.DeleteTask(TaskName, 0);
            // Only empty - a folder some other program filled stays.
            dynamic root = service.GetFolder("\\");
            root.DeleteFolder(TaskFolder, 0);
        } catch (Exception) {
        }
        Console.WriteLine("UNREGISTERED");
        return 0;
    }

    static int RunTask(int timeoutSeconds)
    {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        service.Connect();
        dynamic task;
        try {
            dynamic folder = service.GetFolder(TaskFolder);
            task = folder.GetTask(TaskName);
        } catch (Exception) {
            return Error("NO_TASK", "the driver task is not installed (only the installed program has it)", 2);
        }
        // The log's time is taken before starting, so only a log this run wrote gets printed.
        DateTime since = File.Exists(LogFile()) ? File.GetLastWriteTimeUtc(LogFile()) : DateTime.MinValue;
        task.Run(null);
        DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        // Polling starts after a short pause so the task has time to report state 4, running, and
        // continues once a second until the deadline.
        Thread.Sleep(1500);
        while (DateTime.UtcNow < deadline && (int)task.State == 4) Thread.Sleep(1000);
        // Still running past the deadline is reported as a state of its own.
        int state = (int)task.State;
        Console.WriteLine("TASK\t" + state + "\t" + (int)task.LastTaskResult);
        if (File.Exists(LogFile()) && File.GetLastWriteTimeUtc(LogFile()) > since) {
            foreach (string line in File.ReadAllLines(LogFile(), Encoding.UTF8))
                Console.WriteLine(line);
        }
        // Exit 3 means still running at the deadline; the task itself keeps going.
        return state == 4 ? 3 : 0;
    }

    static bool IsAdministrator()
    {
        using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            return id.IsSystem || new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    static int Error(string code, string text, int exit)
    {
        Console.WriteLine("ERROR\t" + code + "\t" + Clean(text));
        return exit;
    }

    static string Text(ManagementBaseObject o, string property)
    {
        // A property the object lacks throws ManagementException and yields "", so Device fields
        // are never null.
        try { object v = o[property]; return v == null ? "" : v.ToString(); }
        catch (ManagementException) { return ""; }
    }

    static int Number(ManagementBaseObject o, string property)
    {
        // A missing property yields 0, which is not in NoDriver, so such a device never counts as
        // needing a driver.
        try { object v = o[property]; return v == null ? 0 : Convert.ToInt32(v); }
        catch (ManagementException) { return 0; }
    }

    static string[] Texts(ManagementBaseObject o, string property)
    {
        try {
            var v = o[property] as string[];
            return v ?? new string[0];
        } catch (ManagementException) { return new string[0]; }
    }

    static string Join(string[] values)
    {
        var clean = new List<string>();
        // '|' is the list separator, so a '|' inside an id becomes a space.
        foreach (string v in values) clean.Add(Clean(v).Replace("|", " "));
        return string.Join("|", clean.ToArray());
    }

    static string Clean(string value)
    {
        // Tabs and line breaks become spaces so every record stays one tab-separated line.
        return (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    sealed class Device
    {
        public string Id = "";
        public string Name = "";
        public string Manufacturer = "";
        public string PnpClass = "";
        public string Service = "";
        public int Problem;
        public string ComPort = "";
        public string[] HardwareIds = new string[0];
        public string[] CompatibleIds = new string[0];

        public bool NeedsDriver { get { return NoDriver.Contains(Problem); } }

        public string Line()
        {
            return string.Join("\t", new[] {
                "DEVICE", Clean(Id), Clean(Name), Clean(Manufacturer), Clean(PnpClass), Clean(Service),
                Problem.ToString(), Clean(ComPort), Join(HardwareIds), Join(CompatibleIds)
            });
        }
    }

    // Names the port Windows does not: "Standard Serial over Bluetooth link (COM8)".
    static readonly Regex ComInName = new Regex(@"\((COM\d+)\)", RegexOptions.IgnoreCase);
}
