/*
 * Reads and changes inbound Windows Firewall rules for one program through the HNetCfg COM
 * objects, reporting every step as a tab-separated line. Main parses the arguments, runs one
 * command, collects its lines and writes them to standard output and, except for elevate, to an
 * optional result file. Apply removes the rules in its own group, disables enabled inbound rules
 * of other groups for the same program, then adds one TCP and one UDP allow rule. Elevate
 * relaunches this executable as apply under an elevation prompt, so the elevated child does the
 * changes and writes the result file itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

// Small console helper for reading and changing Windows firewall rules.
public static class MarketFirewall {
    /// <summary>
    /// Every rule Add creates carries this grouping, and Check, Apply and Remove recognise their
    /// own rules only by it.
    /// </summary>
    private const string Group = "CTRL36";
    private const int Inbound = 1;
    private const int Allow = 1;
    private const int AllProfiles = 0x7fffffff;
    private const int Tcp = 6;
    private const int Udp = 17;
    /// <summary>
    /// Native error code that Elevate treats as a declined elevation prompt and passes on as its
    /// result.
    /// </summary>
    private const int Cancelled = 1223;

    public static int Main(string[] args) {
        // Exit code 64 marks a usage error and produces no result lines.
        if (args.Length < 4) {
            Console.Error.WriteLine("usage: MarketFirewall.exe check|apply|remove|elevate <java.exe> <tcpPort> <udpPort> [resultFile]");
            return 64;
        }
        string command = args[0];
        string java = args[1];
        // A non-numeric port throws here, before the try block, so no ERROR line is written for
        // it.
        int tcpPort = int.Parse(args[2]);
        int udpPort = int.Parse(args[3]);
        string resultFile = args.Length > 4 ? args[4] : null;
        List<string> lines = new List<string>();
        int code = 0;
        try {
            switch (command) {
                case "check":
                    Check(java, lines);
                    break;
                case "apply":
                    RequireAdministrator();
                    Apply(java, tcpPort, udpPort, lines);
                    break;
                case "remove":
                    RequireAdministrator();
                    Remove(lines);
                    break;
                case "elevate":
                    // The child process gets resultFile itself, so this process only records the
                    // child's exit code.
                    code = Elevate(java, tcpPort, udpPort, resultFile);
                    lines.Add("ELEVATED\t" + code);
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + command);
                    return 64;
            }
        } catch (Exception caught) {
            // Clean keeps the message on one line and one field; exit code 2 marks the failure.
            lines.Add("ERROR\t" + Clean(caught.Message));
            code = 2;
        }
        // UTF8Encoding(false) writes no byte order mark, so the first line starts with its
        // keyword.
        StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        foreach (string line in lines) {
            output.WriteLine(line);
        }
        output.Flush();
        // For elevate the elevated child has already written the result file, and writing here
        // would replace its lines with the single ELEVATED line. A failed write is ignored because
        // standard output still carries the result.
        if (resultFile != null && command != "elevate") {
            try {
                File.WriteAllLines(resultFile, lines.ToArray(), new UTF8Encoding(false));
            } catch {
            }
        }
        return code;
    }

    /// <summary>
    /// Lists every inbound rule in Group as OURS, whatever its program, and every enabled inbound
    /// rule of another group whose program matches java after Key, as FOREIGN. DONE closes the
    /// list. When java is empty, rules without a program also count as matches.
    /// </summary>
    private static void Check(string java, List<string> lines) {
        dynamic policy = Policy();
        string wanted = Key(java);
        foreach (dynamic rule in policy.Rules) {
            if ((int)rule.Direction != Inbound) {
                continue;
            }
            if ((string)rule.Grouping != Group) {
                if (!(bool)rule.Enabled || Key((string)rule.ApplicationName) != wanted) {
                    continue;
                }
                lines.Add("FOREIGN\t" +
                    (int)rule.Action + "\t" +
                    (int)rule.Protocol + "\t" +
                    (string)rule.LocalPorts + "\t" +
                    Clean((string)rule.Name));
                continue;
            }
            lines.Add("OURS\t" + (int)rule.Protocol + "\t" +
                (string)rule.LocalPorts + "\t" +
                (string)rule.RemoteAddresses + "\t" +
                (string)rule.ApplicationName + "\t" +
                ((bool)rule.Enabled ? "True" : "False") + "\t" +
                (int)rule.Action + "\t" +
                (int)rule.Profiles);
        }
        lines.Add("DONE");
    }

    private static void Apply(string java, int tcpPort, int udpPort, List<string> lines) {
        dynamic policy = Policy();
        string wanted = Key(java);
        // The rules are copied first so that removals and edits happen outside the enumeration of
        // the live collection.
        List<object> old = new List<object>();
        foreach (dynamic rule in policy.Rules) {
            old.Add(rule);
        }
        foreach (dynamic rule in old) {
            if ((int)rule.Direction != Inbound) {
                continue;
            }
            if ((string)rule.Grouping == Group) {
                string name = rule.Name;
                policy.Rules.Remove(name);
                lines.Add("REMOVED\t" + Clean(name));
                continue;
            }
            if (!(bool)rule.Enabled) {
                continue;
            }
            if (Key((string)rule.ApplicationName) != wanted) {
                continue;
            }
            // Rules of other groups are only disabled, not deleted, and each one is reported as
            // DISABLED.
            rule.Enabled = false;
            lines.Add("DISABLED\t" + Clean((string)rule.Name));
        }
        // All earlier group rules were removed above, so rerunning Apply with new ports leaves one
        // TCP and one UDP rule.
        Add(policy, java, Tcp, tcpPort, "CTRL36 - other tills reach this till (TCP " + tcpPort + ")", "Other tills of the shop pull changes and join through the API gateway.", lines);
        Add(policy, java, Udp, udpPort, "CTRL36 - tills find each other (UDP " + udpPort + ")", "Tills announce themselves on the shop network so a new till can find them.", lines);
        lines.Add("OK");
    }

    private static void Remove(List<string> lines) {
        dynamic policy = Policy();
        List<string> names = new List<string>();
        foreach (dynamic rule in policy.Rules) {
            if ((string)rule.Grouping == Group) {
                names.Add((string)rule.Name);
            }
        }
        foreach (string name in names) {
            policy.Rules.Remove(name);
            lines.Add("REMOVED\t" + Clean(name));
        }
        lines.Add("OK");
    }

    /// <summary>
    /// The new rule allows inbound traffic only to program java on one local port, only from the
    /// local subnet, in every profile.
    /// </summary>
    private static void Add(dynamic policy, string java, int protocol, int port, string name, string description, List<string> lines) {
        Type type = Type.GetTypeFromProgID("HNetCfg.FWRule");
        dynamic rule = Activator.CreateInstance(type);
        rule.Name = name;
        rule.Description = description;
        rule.Grouping = Group;
        rule.ApplicationName = java;
        rule.Protocol = protocol;
        rule.LocalPorts = port.ToString();
        rule.RemoteAddresses = "LocalSubnet";
        rule.Direction = Inbound;
        rule.Profiles = AllProfiles;
        rule.Action = Allow;
        rule.Enabled = true;
        policy.Rules.Add(rule);
        lines.Add("ADDED\t" + name);
    }

    /// <summary>
    /// The runas verb needs UseShellExecute, and the call blocks until the child exits. For java
    /// C:\Java\java.exe, ports 8080 and 8081 and result file C:\out.txt the child receives: apply
    /// "C:\Java\java.exe" 8080 8081 "C:\out.txt".
    /// </summary>
    private static int Elevate(string java, int tcpPort, int udpPort, string resultFile) {
        string arguments = "apply " + Quote(java) + " " + tcpPort + " " + udpPort + (resultFile == null ? "" : " " + Quote(resultFile));
        ProcessStartInfo info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, arguments);
        info.Verb = "runas";
        info.UseShellExecute = true;
        info.WindowStyle = ProcessWindowStyle.Hidden;
        try {
            using (Process process = Process.Start(info)) {
                process.WaitForExit();
                return process.ExitCode;
            }
        } catch (Win32Exception caught) {
            if (caught.NativeErrorCode == Cancelled) {
                // A declined prompt comes back as a code rather than an exception, so Main reports
                // ELEVATED with 1223 instead of ERROR.
                return Cancelled;
            }
            throw;
        }
    }

    /// <summary>
    /// Each call creates a new policy object, and changes to its Rules apply directly to the system
    /// firewall.
    /// </summary>
    private static object Policy() {
        Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        return Activator.CreateInstance(type);
    }

    private static void RequireAdministrator() {
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
            throw new InvalidOperationException("administrator rights are needed to change the firewall");
        }
    }

    /// <summary>
    /// Normalises a path for comparison. For example, "%SystemDrive%/Java/Java.exe" with
    /// SystemDrive set to C: becomes c:\java\java.exe once variables are expanded, quotes removed,
    /// slashes turned into backslashes and case lowered. A null or empty path gives "".
    /// </summary>
    private static string Key(string path) {
        if (String.IsNullOrEmpty(path)) {
            return "";
        }
        return Environment.ExpandEnvironmentVariables(path).Trim().Replace("\"", "").Replace('/', '\\').ToLowerInvariant();
    }

    /// <summary>
    /// Turns tabs and line breaks into spaces so a value can't split a field or a line of the
    /// output.
    /// </summary>
    private static string Clean(string text) {
        if (text == null) {
            return "";
        }
        return text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// Quotes text for a Windows command line. Backslashes are counted and written only when the
    /// next character shows their meaning: before a quote they are doubled plus one, and at the end
    /// they are doubled so they don't escape the closing quote. For example, C:\dir\ becomes
    /// "C:\dir\\" and a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string text) {
        if (text == null) {
            text = "";
        }
        StringBuilder quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in text) {
            if (c == '\\') {
                slashes++;
                continue;
            }
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            quoted.Append(c);
        }
        quoted.Append('\\', slashes * 2);
        return quoted.Append('"').ToString();
    }
}
