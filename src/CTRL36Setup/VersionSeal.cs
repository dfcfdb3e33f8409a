using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// What makes app\&lt;version&gt; a folder that may be started: its manifest.json, signed
/// with a release key in manifest.sig (hex), names the version and the SHA-256 of each of
/// its files, and the folder is then sealed.
/// </summary>
public static class VersionSeal
{
    /// <summary>The public keys (hex) that releases are signed with.</summary>
    public static string[] Keys()
    {
        return new[] { "a5afece4a4876aa4c03d25c7d44e203d9f3f9f82946831bb7a4cab745012daa6" };
    }

    /// <summary>
    /// Null when the manifest in dir is signed with one of keys, is for version and every
    /// file it lists is there with its SHA-256; else why not.
    /// </summary>
    public static string Verify(string dir, string version, string[] keys)
    {
        byte[] manifest;
        byte[] signature;
        try
        {
            manifest = File.ReadAllBytes(Path.Combine(dir, "manifest.json"));
            // Malformed hex in manifest.sig gives an empty signature, which Ed25519.Verify rejects
            // for its length.
            signature = Hex(File.ReadAllText(Path.Combine(dir, "manifest.sig"), Encoding.ASCII).Trim());
        }
        catch (Exception e)
        {
            return "the manifest cannot be read: " + e.Message;
        }
        bool signed = false;
        // One matching key is enough; once signed is true the remaining keys are not tried.
        foreach (string key in keys)
            signed = signed || Ed25519.Verify(Hex(key), manifest, signature);
        // The signature covers the raw file bytes and is checked before parsing, so unsigned
        // content is never parsed as JSON.
        if (!signed) return "the manifest is not signed with a release key";
        Dictionary<string, object> values;
        try
        {
            values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Encoding.UTF8.GetString(manifest));
        }
        catch (Exception e)
        {
            return "the manifest is no JSON: " + e.Message;
        }
        object named, files;
        values.TryGetValue("version", out named);
        // named must be a string equal to version, case-sensitively. A JSON number or a
        // differently cased name is refused.
        if (!version.Equals(named)) return "the manifest is for " + (named ?? "no version") + ", not " + version;
        values.TryGetValue("files", out files);
        // files must be a JSON object mapping relative path to SHA-256 hex. An array or a missing
        // entry is refused.
        Dictionary<string, object> list = files as Dictionary<string, object>;
        if (list == null) return "the manifest lists no files";
        foreach (KeyValuePair<string, object> file in list)
        {
            // Each path is checked before it is combined with dir.
            string bad = SafePaths.Unsafe(file.Key);
            if (bad != null) return file.Key + " " + bad;
            string path = Path.Combine(dir, file.Key);
            if (!File.Exists(path)) return file.Key + " is not there";
            // Hex case is ignored, and a value that is not a string compares as null and never
            // matches. Files in dir that the manifest does not list are not looked at.
            if (!string.Equals(VersionFolders.Sha256(path), file.Value as string, StringComparison.OrdinalIgnoreCase))
                return file.Key + " is not the file of the manifest (sha256)";
        }
        return null;
    }

    /// <summary>Verifies root\version against the release keys and seals it.</summary>
    public static int Seal(string root, string version)
    {
        string dir = Path.Combine(root, version);
        if (!Directory.Exists(dir))
        {
            Console.WriteLine("ERROR\tNO_VERSION\t" + dir + " is not there");
            return 2;
        }
        string refused;
        try
        {
            // The seal is applied only after verification passes. An exception from either gives
            // exit 2, a refusal exit 3.
            refused = Verify(dir, version, Keys());
            if (refused == null) VersionFolders.ApplySeal(dir);
        }
        catch (Exception e)
        {
            Console.WriteLine("ERROR\tSEAL_FAILED\t" + dir + ": " + e.Message);
            return 2;
        }
        if (refused != null)
        {
            Console.WriteLine("ERROR\tSEAL\t" + refused);
            return 3;
        }
        Console.WriteLine("SEALED\t" + version);
        return 0;
    }

    /// <summary>
    /// Seals each version folder in apps that is not sealed yet and holds a manifest;
    /// returns how many it sealed.
    /// </summary>
    public static int SealAll(string apps)
    {
        int count = 0;
        if (!Directory.Exists(apps)) return 0;
        foreach (string dir in Directory.GetDirectories(apps))
        {
            string name = Path.GetFileName(dir);
            // The conditions short-circuit in this order, so folders without a manifest are left
            // alone. A folder Seal refuses is reported by Seal but not counted.
            if (SafePaths.IsPlainVersion(name) && VersionFolders.NotSealed(dir) != null
                && File.Exists(Path.Combine(dir, "manifest.json")) && Seal(apps, name) == 0)
                count++;
        }
        return count;
    }

    // Malformed hex is no key and no signature.
    private static byte[] Hex(string hex)
    {
        // An odd length drops the last digit, and any pair that is not two hex digits, "0x"
        // included, gives an empty array.
        byte[] result = new byte[hex.Length / 2];
        for (int i = 0; i < result.Length; i++)
            if (!byte.TryParse(hex.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, null, out result[i]))
                return new byte[0];
        return result;
    }
}
