using System;
using System.Text.RegularExpressions;

// Version names and archive entry paths that stay inside the version folder.
public static class SafePaths {
    static readonly Regex Plain = new Regex(@"^[0-9A-Za-z][0-9A-Za-z._-]{0,63}$");

    public static bool IsPlainVersion(string version) {
        // The pattern alone accepts "1..2", which is refused here; a leading dot never matches it.
        return version != null && Plain.IsMatch(version) && !version.Contains("..");
    }

    // null = safe, otherwise why the entry name is refused.
    public static string Unsafe(string path) {
        if (path == null || path.Length == 0) return "is empty";
        if (path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0 || path.IndexOf('\0') >= 0) return "holds \\, : or a null character";
        if (path.StartsWith("/", StringComparison.Ordinal)) return "is absolute";
        foreach (string part in path.Split('/'))
            if (part.Length == 0 || part == "." || part == "..") return "leaves the version folder or has an empty part";
        // Only top-level names match; "sub/manifest.json" passes.
        if (path == "manifest.json" || path == "manifest.sig") return "is the name of the manifest itself";
        return null;
    }
}
