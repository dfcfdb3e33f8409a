using System;
using System.IO;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// The service's helper, which the service cannot be: the service's own firewall
/// rules and the device drivers' scheduled task both have to be created by someone
/// who still has the right to create them, and that is not the service - it is the
/// installer, and, after an update, this program, which the installed copy starts
/// with --after-switch. Everything is as little as possible and every step
/// idempotent, so that one that was skipped is done by the next one, which is always
/// the same: start CTRL36 again.
/// </summary>
public static class Ctrl36Setup
{
    /// <summary>
    /// The leading backslash makes this a folder under the scheduler's root.
    /// RegisterAfterSwitchTask creates it there and UnregisterAfterSwitchTask deletes it.
    /// </summary>
    internal const string TaskFolder = "\\CTRL36";

    internal const string AfterSwitchTask = "After switch";

    internal const string AfterSwitchSddl = "D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)(A;;GRGX;;;LS)";
    internal const string VersionsFolder = "app";
    /// <summary>
    /// These two ports must stay equal to the literal "8080" and "47801" that CTRL36.exe
    /// --unregister passes to firewall remove, or that removal misses the rule made here.
    /// </summary>
    private const string TcpPort = "8080";
    private const string UdpPort = "47801";
    // Readable letters and digits and the signs versions are written with, and the
    // first character is one that cannot start anything.
    private static readonly Regex PlainVersion =
        new Regex("^[0-9A-Za-z][0-9A-Za-z._-]{0,63}$");

    public static int Main(string[] args)
    {
        // UTF-8 without a byte order mark, so the first tab-separated line the caller reads does
        // not start with one.
        Console.OutputEncoding = new UTF8Encoding(false);
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: CTRL36Setup.exe "
                + "--after-switch [dataRoot] | --secure-data [folder] [/keep-me] | --preshutdown-timeout [ms] [service] | --purge [installFolder] | --backup-before-uninstall | --notify-uninstall | "
                + "firewall <args> | devices <args> | register-after-switch-task <exe> | "
                + "unregister-after-switch-task");
            // 64 is the exit code every command here uses for missing or malformed arguments.
            return 64;
        }
        // args has at least one entry here, so rest may be empty but its length is never negative.
        string[] rest = new string[args.Length - 1];
        Array.Copy(args, 1, rest, 0, rest.Length);
        // Command words match in any case. Their arguments are passed on as given.
        switch (args[0].ToLowerInvariant())
        {
            case "--after-switch": return AfterSwitch(rest.Length > 0 ? rest[0] : null);

            case "--seal":
                if (rest.Length < 1 || !SafePaths.IsPlainVersion(rest[0]))
                    return Error("USAGE", "--seal <version>", 64);
                return VersionSeal.Seal(VersionFolders.Root(), rest[0]);
            case "prune-versions":
                if (rest.Length < 1) return Error("USAGE", "prune-versions <app folder>", 64);
                // Prune returns how many folders it could not delete, and any number above zero
                // becomes exit 2.
                return VersionPrune.Prune(rest[0]) == 0 ? 0 : 2;
            case "revert-check":
                if (rest.Length < 3)
                    return Error("USAGE", "revert-check <app folder> <version> <previous>", 64);
                {
                    // Exit 4 when NotTheStartFilesToRevert objects, and RevertRefused is then not
                    // asked. Exit 3 when RevertRefused objects, and 0 only when neither does.
                    string notStart = VersionFolders.NotTheStartFilesToRevert(rest[0], rest[1]);
                    if (notStart != null) { Console.WriteLine(notStart); return 4; }
                    string refused = VersionFolders.RevertRefused(rest[0], rest[1], rest[2]);
                    Console.WriteLine(refused == null ? "may go back" : refused);
                    return refused == null ? 0 : 3;
                }

            case "private-copy":
                if (rest.Length < 1)
                    return Error("USAGE", "private-copy <file> [expectedSha256]", 64);
                {
                    string problem;
                    string copy = VersionFolders.PrivateCopy(rest[0],
                        rest.Length > 1 ? rest[1] : null, out problem);
                    if (copy == null) return Error("REFUSED", problem, 3);
                    Console.WriteLine("COPIED\t" + copy);
                    // The copy is removed before exit, so the printed path says where it was made,
                    // not a file that is still there.
                    VersionFolders.RemovePrivateCopy(copy);
                    return 0;
                }
            case "ed25519-check":
                if (rest.Length < 3)
                    return Error("USAGE", "ed25519-check <publicKeyHex> <messageHex> <signatureHex>", 64);
                {
                    // Each Hex call throws on a character that is not a hex digit, and Main does
                    // not catch it.
                    bool valid = Ed25519.Verify(Hex(rest[0]), Hex(rest[1]), Hex(rest[2]));
                    Console.WriteLine(valid ? "VALID" : "INVALID");
                    return valid ? 0 : 1;
                }
            case "verify-version":
                if (rest.Length < 2)
                    return Error("USAGE", "verify-version <dir> <version> [testKey.pub]", 64);
                {
                    List<string> verifyKeys = new List<string>(VersionSeal.Keys());
                    // A test key is added to the release keys, not put in their place, so
                    // release-signed folders still verify.
                    if (rest.Length > 2)
                        verifyKeys.Add(File.ReadAllText(rest[2], Encoding.ASCII).Trim());
                    string refused = VersionSeal.Verify(rest[0], rest[1], verifyKeys.ToArray());
                    Console.WriteLine(refused == null
                        ? "VERIFIED\t" + rest[1] : "ERROR\tVERIFY\t" + refused);
                    return refused == null ? 0 : 3;
                }
            case "--secure-data":
                string folder = null;
                bool keepMe = false;
                // The last argument that is not /keep-me is taken as the folder. With none,
                // SecureData gets null.
                foreach (string a in rest)
                    if (a.Equals("/keep-me", StringComparison.OrdinalIgnoreCase)) keepMe = true;
                    else folder = a;
                return ServiceSetup.SecureData(folder, keepMe);
            case "--preshutdown-timeout":
                int ms;
                // Missing, unparsable or out-of-range values fall back to 90000. The range is
                // 10000 to 600000 inclusive, so "5000" gives 90000 and "600000" is kept.
                if (rest.Length < 1 || !int.TryParse(rest[0], out ms) || ms < 10000 || ms > 600000)
                    ms = 90000;
                return ServiceSetup.SetPreshutdownTimeout(
                    rest.Length > 1 ? rest[1] : ServiceNames.InstalledServiceName(), ms);
            case "--purge":
                return MarketPurge.Run(rest.Length > 0 ? rest[0] : null);
            case "--backup-before-uninstall":
                return MarketPurge.BackupBeforeUninstall();
            case "--notify-uninstall":
                return MarketPurge.NotifyUninstall();
            case "firewall":
                return MarketFirewall.Main(rest);
            case "devices":
                return MarketDevices.Main(rest);
            case "register-after-switch-task":
                return rest.Length < 1
                    ? Error("USAGE", "register-after-switch-task <exe>", 64)
                    : RegisterAfterSwitchTask(rest[0]);
            case "unregister-after-switch-task":
                return UnregisterAfterSwitchTask();
            default:
                return Error("USAGE", "unknown command " + args[0], 64);
        }
    }

    /// <summary>
    /// After a switch: make this version ready to run, completely. The launcher chose
    /// it, which is not yet the same as it being ready - the firewall rule for the
    /// prompt service's port exists per the installed JRE, the device drivers' task
    /// per the version's MarketDevices.exe, the data folder's rights per the service's
    /// account, and the shutdown time per the service, but nothing went through any of
    /// that with this version. This is the one place that does, every start until one
    /// of them does.
    /// </summary>
    internal static int AfterSwitch(string dataRoot)
    {
        string root = dataRoot ?? ServiceNames.DataRoot();
        string apps = Path.Combine(root, VersionsFolder);
        // Sealing runs before the pointer is read, so a version that arrived with its manifest is
        // sealed before the NotSealed check below. Pruning comes after and spares whatever
        // current.txt and previous.txt name.
        int sealedCount = VersionSeal.SealAll(apps);
        VersionPrune.Prune(apps);
        string version = ReadPointer(Path.Combine(apps, "current.txt"));
        if (version == null)
        {
            Console.WriteLine("NOTHING\tno version is current in " + apps
                + " - nothing was switched");
            return sealedCount;
        }
        // The pattern allows dots, so ".." is refused separately. With both checks the name holds
        // no separator and dir stays directly inside apps.
        if (!PlainVersion.IsMatch(version) || version.Contains(".."))
            return Error("POINTER", "current.txt names no version: " + version, 64);

        string dir = Path.Combine(apps, version);
        if (!Directory.Exists(dir))
            return Error("NO_VERSION", dir + " is not there", 2);
        // The pointer was written without the per-version record, so the switch is
        // not committed and nothing it is about may happen with it.
        string notSealed = VersionFolders.NotSealed(dir);
        if (notSealed != null) return Error("NOT_SEALED", notSealed, 2);

        List<string> log = new List<string>();
        int errors = 0;
        // The firewall rule is tied to this version's own java.exe, so every switch has to apply
        // it again.
        string java = Path.Combine(dir, "runtime", "bin", "java.exe");
        // All four steps run even when an earlier one fails, and each adds at most 1 to errors.
        errors += Step(log, "firewall", () => MarketFirewall.Main(
            new string[] { "apply", java, TcpPort, UdpPort }));
        // MarketDevices.exe under bin is preferred; otherwise the one at the top of the version
        // folder is used.
        string devices = File.Exists(Path.Combine(dir, "bin", "MarketDevices.exe"))
            ? Path.Combine(dir, "bin", "MarketDevices.exe")
            : Path.Combine(dir, "MarketDevices.exe");
        errors += Step(log, "device-drivers-task", () => MarketDevices.Main(
            new string[] { "register-task", devices, Path.Combine(dir, "drivers") }));
        errors += Step(log, "secure-data", () => ServiceSetup.SecureData(dataRoot, false));
        errors += Step(log, "preshutdown-timeout", () =>
            ServiceSetup.SetPreshutdownTimeout(ServiceNames.InstalledServiceName(), 90000));
        // No .done record is written on failure, so the next run repeats every step, and each step
        // must stay safe to repeat.
        if (errors > 0)
        {
            // The version the pointer names is the one whatever did not go through
            // belongs to, so whatever succeeded is still right; the next start's check
            // is the same, because this will be run again.
            Console.WriteLine("AFTER_SWITCH\t" + version + "\t" + errors
                + " step(s) failed - run again");
            return 2;
        }
        // The record says which version it is for and when it was done.
        log.Insert(0, "version=" + version);
        log.Insert(1, "doneAt=" + DateTime.UtcNow.ToString("o"));
        string file = Path.Combine(apps, "after-switch-" + version + ".done");
        // Written to a temporary file first, so the .done record is either the old one or the
        // complete new one. A .tmp left by an interrupted run is simply overwritten.
        string temp = file + ".tmp";
        File.WriteAllLines(temp, log.ToArray(), new UTF8Encoding(false));
        // File.Replace needs an existing target and File.Move fails on one, hence the two
        // branches.
        if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        Console.WriteLine("AFTER_SWITCH\t" + version + "\tdone");
        return 0;
    }

    /// <summary>
    /// Turns an exception into result 1 and records "name=result" with the step's own exit code. It
    /// returns only 0 or 1, so exit codes 2 and 5 count as two failed steps, not seven.
    /// </summary>
    private static int Step(List<string> lines, string name, Func<int> step)
    {
        int result;
        try { result = step(); }
        catch (Exception e)
        {
            Console.WriteLine("ERROR\t" + name + "\t" + e.Message);
            result = 1;
        }
        lines.Add(name + "=" + result);
        return result == 0 ? 0 : 1;
    }

    private static string ReadPointer(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            // Every U+FEFF is removed, not only a leading one, then the surrounding whitespace. An
            // empty result means no pointer.
            string value = File.ReadAllText(file, Encoding.UTF8).Replace("\uFEFF", "").Trim();
            return value.Length == 0 ? null : value;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// The after-update task: the root, at startup, as SYSTEM - because the account
    /// the service runs as is not one that may write to what the task belongs to.
    /// </summary>
    private static int RegisterAfterSwitchTask(string exe)
    {
        // Checked first, so a non-administrator gets exit 5 with a message instead of a COM access
        // error.
        if (!IsAdministrator())
            return Error("ADMIN", "register-after-switch-task needs administrator rights", 5);
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        scheduler.Connect();
        // The task's own folder rather than putting it in the root with the rest: it
        // reads as something of CTRL36's own.
        dynamic folder;
        // GetFolder throws when the folder does not exist, and only then is it created under the
        // root.
        try { folder = scheduler.GetFolder(TaskFolder); }
        catch (Exception) { folder = scheduler.GetFolder("\\").CreateFolder(TaskFolder, Type.Missing); }
        dynamic task = scheduler.NewTask(0);
        task.RegistrationInfo.Description = "CTRL36: after an update switched the version - the firewall "
            + "rules, the drivers' task, the data folder's rights and the service's "
            + "shutdown time for the new version.";
        // The SYSTEM account's own SID, so that the task runs as SYSTEM whatever the
        // account is called here.
        task.Principal.UserId = "S-1-5-18";
        // Task Scheduler constants: logon type 5 is a service account, and run level 1 is the
        // highest.
        task.Principal.LogonType = 5;
        task.Principal.RunLevel = 1;
        // 2 ignores a new start while an instance is still running, so two runs never overlap.
        task.Settings.MultipleInstances = 2;
        // ISO 8601 duration: a run is stopped after ten minutes.
        task.Settings.ExecutionTimeLimit = "PT10M";
        task.Settings.DisallowStartIfOnBatteries = false;
        task.Settings.StopIfGoingOnBatteries = false;
        task.Settings.AllowDemandStart = true;
        dynamic action = task.Actions.Create(0);
        action.Path = exe;
        action.Arguments = "--after-switch";
        // The security descriptor given at creation is what the task is created with.
        folder.RegisterTaskDefinition(AfterSwitchTask, task, 6, "SYSTEM", null, 5, AfterSwitchSddl);
        Console.WriteLine("REGISTERED\t" + TaskFolder + "\\" + AfterSwitchTask);
        return 0;
    }

    private static int UnregisterAfterSwitchTask()
    {
        if (!IsAdministrator())
            return Error("ADMIN", "unregister-after-switch-task needs administrator rights", 5);
        dynamic scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        scheduler.Connect();
        // The task, then its own folder.
        try { scheduler.GetFolder(TaskFolder).DeleteTask(AfterSwitchTask, 0); } catch (Exception) { }
        try { scheduler.GetFolder("\\").DeleteFolder(TaskFolder, 0); } catch (Exception) { }
        Console.WriteLine("UNREGISTERED\t" + TaskFolder + "\\" + AfterSwitchTask);
        return 0;
    }

    private static bool IsAdministrator()
    {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static byte[] Hex(string hex)
    {
        // "-" stands for no bytes, for example an empty message. An odd-length string loses its
        // last digit: "abc" gives the single byte 0xab.
        hex = hex == "-" ? "" : hex;
        byte[] result = new byte[hex.Length / 2];
        for (int i = 0; i < result.Length; i++)
            result[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
        return result;
    }

    private static int Error(string code, string text, int exit)
    {
        // Errors go to standard output, not standard error, in the same tab-separated form as the
        // result lines.
        Console.WriteLine("ERROR\t" + code + "\t" + text);
        return exit;
    }
}
