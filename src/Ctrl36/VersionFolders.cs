using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// The app directory: its own tree under the data root in which one program version lives
/// per directory (app\4.5.0\...) and is switched by writing a pointer file (app\current.txt).
/// A rollback is writing the pointer back.
/// </summary>
public static class VersionFolders {
    public const string Folder = "app";                 // app\4.5.0\...
    public const string Current = "current.txt";        // pointer of the running version: app\current.txt
    public const string Previous = "previous.txt";      // pointer of the version before the switch: app\previous.txt

    /// <summary>The rights that count as changing a directory: generic write and all, owner
    /// and permission changes, delete, and writing data, appending, attributes and
    /// deleting children.</summary>
    private const int WriteRights = 0x500D0156;
    private static readonly SecurityIdentifier LocalSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier LocalService = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
    private static readonly SecurityIdentifier Users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
    /// <summary>The values of app\&lt;version\&gt;\start.properties that name a file.</summary>
    public static readonly string[] StartPaths = new[] { "javaExe", "javawExe", "launcherJar" };

    public static string Root() {
        return Path.Combine(ServiceNames.DataRoot(), Folder);
    }

    /// <summary>The version a pointer file names, or null when there is none, it cannot be
    /// read or it names an invalid version - an invalid pointer is no version at all.</summary>
    public static string ReadPointer(string root, string name) {
        try {
            string pointer = Path.Combine(root, name);
            if (!File.Exists(pointer)) return null;
            // The BOM is stripped and the text trimmed, so the "4.5.0\r\n" that WritePointer
            // writes reads back as "4.5.0".
            string value = File.ReadAllText(pointer, Encoding.UTF8).Replace("\uFEFF", "").Trim();
            // A value that fails IsPlainVersion comes back as null, exactly like a missing file,
            // and is never passed on.
            return SafePaths.IsPlainVersion(value) ? value : null;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>Reads a key=value properties file; empty lines, comments and lines without a
    /// key are skipped.</summary>
    public static Dictionary<string, string> ReadKeyValues(string file) {
        Dictionary<string, string> values = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
            string text = line.Replace("\uFEFF", "").Trim();
            int sep = text.IndexOf('=');
            // sep <= 0 skips lines without '=' (-1) as well as lines whose key would be empty
            // ("=x"); the '#' test runs after trimming, so an indented comment is skipped too.
            if (text.Length == 0 || text.StartsWith("#") || sep <= 0) continue;
            // Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c"; a repeated key
            // keeps its last value.
            values[text.Substring(0, sep).Trim()] = text.Substring(sep + 1).Trim();
        }
        return values;
    }

    /// <summary>Why a version directory must not be dropped: everything it is switched to is
    /// read from app\&lt;version\&gt;\start.properties - its stub protocol and the three paths
    /// of StartPaths.</summary>
    public static string StartProblem(string dir, int protocol) {
        string file = Path.Combine(dir, "start.properties");
        if (!File.Exists(file)) return "it has no start.properties";
        Dictionary<string, string> values;
        // Any read failure becomes the reason instead of an exception, so the caller always gets a
        // string or null.
        try { values = ReadKeyValues(file); } catch (Exception ex) { return "its start.properties cannot be read: " + ex.Message; }
        string value;
        // The comparison is on text, so "03" does not satisfy protocol 3.
        if (!values.TryGetValue("stubProtocol", out value) || value != protocol.ToString())
            return "its start.properties does not speak protocol " + protocol;
        foreach (string name in StartPaths) {
            // The first missing or unsafe entry, in StartPaths order, is the one reported.
            string problem = values.TryGetValue(name, out value) ? InsidePath(value) : "is missing";
            if (problem != null) return "start.properties " + name + " " + problem;
        }
        return null;
    }

    /// <summary>Why a path read from start.properties must not be used: the path rule of
    /// SafePaths, applied with forward slashes.</summary>
    public static string InsidePath(string value) {
        // Backslashes become forward slashes before the check, but the message quotes the value as
        // written.
        string problem = SafePaths.Unsafe(value == null ? null : value.Replace('\\', '/'));
        if (problem != null) return "\"" + value + "\" " + problem;
        return null;
    }

    /// <summary>Copies an executable into a private temp directory and returns the copy's
    /// path, or null with the problem. Run as SYSTEM, the directory is sealed before the copy
    /// is made; the copy is verified against the source (SHA-256).</summary>
    public static string PrivateCopy(string source, string expectedSha256, out string problem) {
        problem = null;
        // A new GUID in "N" form (32 hex digits) gives a fresh name on every call.
        string dir = Path.Combine(Path.GetTempPath(), "CTRL36-" + Guid.NewGuid().ToString("N"));
        // An existing entry of that name is refused rather than reused, because its permissions
        // are not ours.
        if (Directory.Exists(dir) || File.Exists(dir)) { problem = dir + " exists already"; return null; }
        Directory.CreateDirectory(dir);   // the ACL must be in place before the first file is there
        try {
            using (WindowsIdentity who = WindowsIdentity.GetCurrent())
                if (who.User != null && who.User.Equals(LocalSystem)) ApplySeal(dir);
            string copy = Path.Combine(dir, Path.GetFileName(source));
            File.Copy(source, copy);
            // Without an expected hash the source is hashed after copying, so a match only shows
            // the copy equals the source as it is now.
            string expected = expectedSha256 ?? Sha256(source);
            // Case is ignored, so an upper-case expectedSha256 still matches the lower-case hex
            // from Sha256.
            if (!string.Equals(Sha256(copy), expected, StringComparison.OrdinalIgnoreCase)) {
                problem = "the copy of " + source + " is not the file (sha256)";
                Directory.Delete(dir, true);
                return null;
            }
            return copy;
        } catch (Exception ex) {
            problem = ex.Message;
            // A failing cleanup is swallowed so the first error stays in problem.
            try { Directory.Delete(dir, true); } catch { }
            return null;
        }
    }

    public static void RemovePrivateCopy(string copy) {
        // This deletes the whole parent directory, so pass only a path that PrivateCopy returned.
        try { Directory.Delete(Path.GetDirectoryName(copy), true); } catch { }
    }

    /// <summary>Writes a pointer with BOM-free UTF-8 - atomically: the content goes into a
    /// temporary file first and then replaces the pointer, so a reader never sees a
    /// half-written or empty pointer.</summary>
    public static void WritePointer(string root, string name, string version) {
        string pointer = Path.Combine(root, name), tmp = pointer + ".tmp";
        // The trailing CRLF is harmless because ReadPointer trims it.
        File.WriteAllText(tmp, version + "\r\n", new UTF8Encoding(false));
        // File.Replace needs an existing destination, so the very first write moves the temp file
        // instead.
        if (File.Exists(pointer)) File.Replace(tmp, pointer, null);
        else File.Move(tmp, pointer);
    }

    /// <summary>Null when a directory is sealed: owned by SYSTEM or the administrators, and
    /// no one but those two holds an allow write right on it - not even an inherited one.</summary>
    public static string NotSealed(string dir) {
        if (!Directory.Exists(dir)) return dir + " is not there";
        DirectorySecurity acl;
        try { acl = Directory.GetAccessControl(dir, AccessControlSections.Access | AccessControlSections.Owner); }
        catch (Exception ex) { return "the permissions of " + dir + " cannot be read: " + ex.Message; }
        SecurityIdentifier owner = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        // A missing owner counts as not sealed.
        if (owner == null || (!owner.Equals(LocalSystem) && !owner.Equals(Administrators))) return dir + " belongs to " + (owner == null ? "nobody" : owner.Value) + ", not to SYSTEM or the administrators";
        // Both explicit and inherited rules are checked, so an allow inherited from a parent also
        // breaks the seal.
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
            SecurityIdentifier sid = rule.IdentityReference as SecurityIdentifier;
            // Deny rules are ignored, and a single bit in common with WriteRights is enough to
            // fail.
            if (rule.AccessControlType != AccessControlType.Deny && sid != null && !sid.Equals(LocalSystem) && !sid.Equals(Administrators) && (rule.FileSystemRights & (FileSystemRights)WriteRights) != 0)
                return sid.Value + " may change " + dir;
        }
        return null;
    }

    /// <summary>Seals a directory: owned by SYSTEM, no inherited rules, full control for SYSTEM
    /// and the administrators, read and execute for the service (LOCAL_SERVICE) and the users.</summary>
    public static void ApplySeal(string dir) {
        DirectorySecurity seal = new DirectorySecurity();
        seal.SetOwner(LocalSystem);
        // true, false: inheritance is cut off and the parent's rules are dropped, not copied, so
        // only the four rules below remain.
        seal.SetAccessRuleProtection(true, false);
        // With container and object inheritance, files and subdirectories created later get the
        // same rules; that is why PrivateCopy seals before copying.
        InheritanceFlags open = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        seal.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, open, PropagationFlags.None, AccessControlType.Allow));
        seal.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, open, PropagationFlags.None, AccessControlType.Allow));
        seal.AddAccessRule(new FileSystemAccessRule(LocalService, FileSystemRights.ReadAndExecute, open, PropagationFlags.None, AccessControlType.Allow));
        seal.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute, open, PropagationFlags.None, AccessControlType.Allow));
        Directory.SetAccessControl(dir, seal);
    }

    /// <summary>SHA-256 of a file, as lower-case hex.</summary>
    public static string Sha256(string file) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Why the start files must not revert to the version before: null only when
    /// whole-switch.txt holds a switch on trial to this version that is still SWITCHED.</summary>
    public static string NotTheStartFilesToRevert(string root, string version) {
        string pending = Path.Combine(root, "whole-switch.txt");
        if (!File.Exists(pending)) return "no switch on trial (whole-switch.txt) - a version that ran before is only started again";
        Dictionary<string, string> switched;
        try { switched = ReadKeyValues(pending); } catch (Exception ex) { return "whole-switch.txt cannot be read (" + ex.Message + ")"; }
        string target, state;
        switched.TryGetValue("to", out target);
        switched.TryGetValue("state", out state);
        // This is an exact text match, so "4.5" is not "4.5.0"; a missing "to" key always fails.
        if (target != version) return "the switch on trial is to " + (target ?? "-") + ", not " + version;
        // Any state other than SWITCHED, including a missing one, leaves the decision to that
        // version's launcher.
        if (state != "SWITCHED") return "the launcher of " + version + " counted its starts (" + (state ?? "-") + ") - it decides";
        return null;
    }
    public static string RevertRefused(string root, string version, string previous) {
        string manifestText;
        try { manifestText = File.ReadAllText(Path.Combine(root, version, "manifest.json"), Encoding.UTF8); }
        catch (Exception ex) { return "the manifest of " + version + " cannot be read (" + ex.Message + ")"; }
        // The manifest is searched as text, not parsed: the first "rollbackFloor" string value
        // wins, and a manifest without one never refuses.
        Match floor = Regex.Match(manifestText, "\"rollbackFloor\"\\s*:\\s*\"([^\"]+)\"");
        // Only a previous version strictly below the floor is refused; one equal to the floor is
        // allowed.
        if (floor.Success && Compare(previous, floor.Groups[1].Value) < 0)
            return previous + " is below the rollbackFloor " + floor.Groups[1].Value + " of " + version;
        return null;
    }

    /// <summary>Waiting between repeated service starts: 20 s, then 1 min, then 5 min.</summary>
    public static TimeSpan BackOff(int inARow) {
        // Zero or negative counts also wait 20 s; from the third start on the wait stays at 5 min.
        return inARow <= 1 ? TimeSpan.FromSeconds(20) : (inARow == 2 ? TimeSpan.FromMinutes(1) : TimeSpan.FromMinutes(5));
    }
    /// <summary>&lt;0, 0 or &gt;0 comparing two dotted version numbers segment by segment, numbers
    /// as numbers (rollbackFloor).</summary>
    public static int Compare(string a, string b) {
        // Missing segments count as "0", so "4.5" equals "4.5.0".
        string[] x = a.Split(new[] { '.', '-' }), y = b.Split(new[] { '.', '-' });
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
            string u = i < x.Length ? x[i] : "0", v = i < y.Length ? y[i] : "0";
            long p, q;
            // Numbers compare as numbers only when both segments parse; "10" beats "9", but
            // "4.5.0-rc1" against "4.5.0" compares "rc1" with "0" ordinally and comes out greater.
            int c = long.TryParse(u, out p) && long.TryParse(v, out q) ? p.CompareTo(q) : string.CompareOrdinal(u, v);
            // The ordinal difference can be any size, so the sign keeps the result at -1, 0 or 1.
            if (c != 0) return Math.Sign(c);
        }
        return 0;
    }
}
