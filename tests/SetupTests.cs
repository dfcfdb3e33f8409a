/*
 * Runs CTRL36Setup.exe's commands end to end as a child process under mono, with ProgramData
 * pointed at a fresh temp folder, and checks exit codes and the tab-separated lines it prints.
 * Version builds a signed version folder: it writes each named file, records the file's SHA-256 in
 * a JSON manifest together with a version string, and signs the exact manifest bytes with Ed25519
 * through BouncyCastle. Later tests change a file or the claimed version after signing to see the
 * program refuse it. Other tests cover pruning, rollback limits, post-switch checks, backup and
 * purge, the uninstall event-log entry and the order of icacls permission steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;
using BcEd25519 = Org.BouncyCastle.Math.EC.Rfc8032.Ed25519;

// CTRL36Setup.exe run as a process, as the uninstaller and CTRL36.exe run it.
public class SetupTests
{
    /// <summary>
    /// A fixed seed, so the public key derived from it matches the signatures that Version makes
    /// with it.
    /// </summary>
    static readonly byte[] TestSeed = Enumerable.Repeat((byte)7, 32).ToArray();

    static string Hex(byte[] bytes)
    {
        // Gives lowercase hex with no separators, e.g. bytes {0xAB, 0x01} give "ab01". Hashes,
        // signature and key file all use this form.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    // A version folder whose manifest, for manifestVersion, lists files and is signed with seed.
    static string Version(string dir, string manifestVersion, byte[] seed, params string[] files)
    {
        // Maps each relative path, with forward slashes as given, to its hex hash. Error lines
        // below quote the paths in this form.
        Dictionary<string, object> list = new Dictionary<string, object>();
        foreach (string f in files)
        {
            string path = Path.Combine(dir, f);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "contents of " + f);
            // The hash is taken from the bytes on disk. Changing the file afterwards makes it
            // disagree with the manifest.
            using (SHA256 sha = SHA256.Create()) list[f] = Hex(sha.ComputeHash(File.ReadAllBytes(path)));
        }
        // Exactly these UTF-8 bytes are both signed and written to manifest.json, so the stored
        // file matches what was signed.
        byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(
            new Dictionary<string, object> { { "version", manifestVersion }, { "files", list } }));
        byte[] signature = new byte[64];
        // The seed serves as the private key. The 64-byte signature is written as 128 hex
        // characters.
        BcEd25519.Sign(seed, 0, manifest, 0, manifest.Length, signature, 0);
        File.WriteAllBytes(Path.Combine(dir, "manifest.json"), manifest);
        File.WriteAllText(Path.Combine(dir, "manifest.sig"), Hex(signature));
        return dir;
    }

    static Tuple<int, string> Setup(string temp, params string[] args)
    {
        return Run.Program("CTRL36Setup.exe", Run.Data(temp), args);
    }

    [Fact]
    public void Ed25519CheckTakesRfc8032Test1AndRefusesAChangedBit()
    {
        const string key = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
        const string signature = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";
        var valid = Setup(Run.Temp(), "ed25519-check", key, "-", signature);
        Assert.Equal(Tuple.Create(0, "VALID\n"), valid);
        // Changing the first byte from e5 to e4 flips its lowest bit.
        var invalid = Setup(Run.Temp(), "ed25519-check", key, "-", "e4" + signature.Substring(2));
        Assert.Equal(Tuple.Create(1, "INVALID\n"), invalid);
    }

    [Fact]
    public void VerifyVersionChecksSignatureVersionAndFiles()
    {
        string temp = Run.Temp();
        byte[] pub = new byte[32];
        // The public key derived from TestSeed is saved as hex and passed as the third argument to
        // verify-version.
        BcEd25519.GeneratePublicKey(TestSeed, 0, pub, 0);
        string keyFile = Path.Combine(temp, "testKey.pub");
        File.WriteAllText(keyFile, Hex(pub));
        string dir = Version(Path.Combine(temp, "5.0.0"), "5.0.0", TestSeed, "bin/CTRL36Service.exe", "start.properties");
        Assert.Equal(Tuple.Create(0, "VERIFIED\t5.0.0\n"), Setup(temp, "verify-version", dir, "5.0.0", keyFile));
        // Without the key file argument, the same correctly signed folder is refused with exit 3.
        var unknownKey = Setup(temp, "verify-version", dir, "5.0.0");
        Assert.Equal(3, unknownKey.Item1);
        Assert.StartsWith("ERROR\tVERIFY\t", unknownKey.Item2);

        // One appended character changes the hash. The error line names the relative path first.
        File.AppendAllText(Path.Combine(dir, "bin", "CTRL36Service.exe"), "!");
        var changed = Setup(temp, "verify-version", dir, "5.0.0", keyFile);
        Assert.Equal(3, changed.Item1);
        Assert.StartsWith("ERROR\tVERIFY\tbin/CTRL36Service.exe ", changed.Item2);

        // A manifest that claims 4.0.0 is refused when 5.0.0 is asked for, and the message quotes
        // the claimed version.
        string other = Version(Path.Combine(temp, "other"), "4.0.0", TestSeed, "start.properties");
        var refused = Setup(temp, "verify-version", other, "5.0.0", keyFile);
        Assert.Equal(3, refused.Item1);
        Assert.Contains("4.0.0", refused.Item2);
    }

    [Fact]
    public void SealRefusesAReleaseWithAChangedFile()
    {
        string temp = Run.Temp();
        string[] key = File.ReadAllLines(Path.Combine(Run.Root, "stubs", "release-signing.key"));
        // Byte i comes from hex digits 2i and 2i+1 of the key file's last line, giving 32 bytes.
        byte[] seed = Enumerable.Range(0, 32).Select(i => Convert.ToByte(key.Last().Substring(2 * i, 2), 16)).ToArray();
        // The folder is placed at CTRL36/app/5.0.0 under ProgramData, where this test expects
        // --seal 5.0.0 to look.
        string dir = Version(Path.Combine(temp, "CTRL36", "app", "5.0.0"), "5.0.0", seed, "bin/CTRL36Setup.exe", "start.properties");
        // Overwriting after signing makes this file's hash disagree with the manifest.
        File.WriteAllText(Path.Combine(dir, "start.properties"), "stubProtocol=1");
        var r = Setup(temp, "--seal", "5.0.0");
        Assert.Equal(3, r.Item1);
        Assert.StartsWith("ERROR\tSEAL\tstart.properties ", r.Item2);
    }

    [Fact]
    public void PruneKeepsCurrentAndPreviousOnly()
    {
        string apps = Run.Temp();
        foreach (string v in new[] { "4.0.0", "4.1.0", "4.2.0", "5.0.0" }) Directory.CreateDirectory(Path.Combine(apps, v));
        File.WriteAllText(Path.Combine(apps, "previous.txt"), "4.2.0");
        // With previous.txt but no current.txt, nothing is pruned and nothing is printed.
        var none = Setup(apps, "prune-versions", apps);
        Assert.Equal(Tuple.Create(0, ""), none);
        Assert.Equal(4, Directory.GetDirectories(apps).Length);

        // The trailing CRLF must be tolerated when current.txt is read.
        File.WriteAllText(Path.Combine(apps, "current.txt"), "5.0.0\r\n");
        var r = Setup(apps, "prune-versions", apps);
        Assert.Equal(0, r.Item1);
        // Lines are sorted before comparing, since their order is not fixed.
        Assert.Equal(new[] { "PRUNED\t4.0.0", "PRUNED\t4.1.0" }, r.Item2.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l));
        Assert.Equal(new[] { "4.2.0", "5.0.0" }, Directory.GetDirectories(apps).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void RevertCheckHoldsToTheRollbackFloor()
    {
        string apps = Run.Temp();
        Directory.CreateDirectory(Path.Combine(apps, "5.0.0"));
        // 4.9.0 must count as below 4.10.0, which holds when comparing the parts as numbers (9 <
        // 10) but not when comparing the strings.
        File.WriteAllText(Path.Combine(apps, "5.0.0", "manifest.json"), "{\"version\": \"5.0.0\", \"rollbackFloor\": \"4.10.0\"}");
        File.WriteAllText(Path.Combine(apps, "whole-switch.txt"), "to=5.0.0\r\nstate=SWITCHED\r\n");
        Assert.Equal(Tuple.Create(0, "may go back\n"), Setup(apps, "revert-check", apps, "5.0.0", "4.10.0"));
        var below = Setup(apps, "revert-check", apps, "5.0.0", "4.9.0");
        Assert.Equal(3, below.Item1);
        Assert.Contains("below the rollbackFloor 4.10.0", below.Item2);
        File.Delete(Path.Combine(apps, "whole-switch.txt"));
        // Without whole-switch.txt, the same allowed version gives exit 4 instead of 0.
        Assert.Equal(4, Setup(apps, "revert-check", apps, "5.0.0", "4.10.0").Item1);
    }

    [Fact]
    public void AfterSwitchNeedsACurrentSealedVersion()
    {
        string temp = Run.Temp();
        string root = Path.Combine(temp, "data");
        Directory.CreateDirectory(Path.Combine(root, "app", "5.0.0"));
        // No current.txt means NOTHING with exit 0, even though a version folder exists.
        var nothing = Setup(temp, "--after-switch", root);
        Assert.Equal(0, nothing.Item1);
        Assert.StartsWith("NOTHING\t", nothing.Item2);

        File.WriteAllText(Path.Combine(root, "app", "current.txt"), "5.0.0");
        var r = Setup(temp, "--after-switch", root);
        Assert.Equal(2, r.Item1);
        Assert.StartsWith("ERROR\tNOT_SEALED\t", r.Item2);
    }

    [Fact]
    public void BackupThenPurgeLeavesOnlyTheBackup()
    {
        string temp = Run.Temp();
        string root = Path.Combine(temp, "CTRL36");
        Directory.CreateDirectory(Path.Combine(root, "app", "5.0.0"));
        Directory.CreateDirectory(Path.Combine(root, "agent"));
        File.WriteAllText(Path.Combine(root, "app", "5.0.0", "start.properties"), "x");
        File.WriteAllText(Path.Combine(root, "agent", "till.db"), "sales");
        string install = Path.Combine(temp, "install");
        Directory.CreateDirectory(Path.Combine(install, "seed"));

        var backup = Setup(temp, "--backup-before-uninstall");
        Assert.Equal(0, backup.Item1);
        // The zip path is the second tab-separated field of the output.
        string zip = backup.Item2.Split('\t')[1].Trim();
        using (ZipArchive archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "agent/till.db" }, archive.Entries.Select(e => e.FullName));

        var purge = Setup(temp, "--purge", install);
        Assert.Equal(0, purge.Item1);
        Assert.False(Directory.Exists(root));
        Assert.False(Directory.Exists(Path.Combine(install, "seed")));
        // The backup survives the purge even though the whole data root is deleted.
        Assert.True(File.Exists(zip));
    }

    [Fact]
    public void NotifyUninstallWritesTheEventLog()
    {
        string temp = Run.Temp();
        Assert.Equal(Tuple.Create(0, "NOTIFIED\n"), Setup(temp, "--notify-uninstall"));
        // Single() requires exactly one .log file under events.
        string entry = File.ReadAllText(Directory.GetFiles(Path.Combine(temp, "events"), "*.log", SearchOption.AllDirectories).Single());
        Assert.Contains("Source: CTRL36", entry);
        Assert.Contains("CTRL36 is being uninstalled.", entry);
    }
    [Fact]
    public void SecureDataRunsIcaclsStepsInOrder()
    {
        string root = Run.Temp();
        foreach (string d in new[] { "app", "agent" }) Directory.CreateDirectory(Path.Combine(root, d));
        File.WriteAllText(Path.Combine(root, "settings.txt"), "x");
        Dictionary<string, string> env = Run.Data(Run.Temp());
        // The stubs folder goes first on PATH, so icacls resolves to the stub there. Each output
        // line then reads "command -> 0 ...".
        env["PATH"] = Path.Combine(Run.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        Func<string, string> at = p => "icacls \"" + Path.Combine(root, p) + "\" ";
        string[] after =
        {
            at("agent") + "/grant:r *S-1-5-32-545:(X) /C /Q", at("agent/app") + "/grant:r *S-1-5-32-545:(OI)(CI)RX /C /Q",
            at("app") + "/reset /C /Q", at("app") + "/grant:r *S-1-5-32-545:(OI)(CI)RX /C /Q"
        };
        // The first pass runs with an app folder, the second after deleting it. Take(2 + 2 *
        // withApp) expects 4 trailing steps, then 2.
        for (int withApp = 1; withApp >= 0; withApp--)
        {
            var r = Run.Program("CTRL36Setup.exe", env, "--secure-data", root);
            Assert.Equal(0, r.Item1);
            string[] lines = r.Item2.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.All(lines, l => Assert.Contains(" -> 0 ", l));
            string[] steps = lines.Select(l => l.Substring(0, l.IndexOf(" -> "))).ToArray();
            Assert.StartsWith("icacls \"" + root + "\" /inheritance:r ", steps[0]);
            // The two reset steps after the root step may come in either order, so they are sorted
            // before comparing.
            Assert.Equal(new[] { at("agent") + "/reset /T /C /Q", at("settings.txt") + "/reset /T /C /Q" }, steps.Skip(1).Take(2).OrderBy(s => s));
            Assert.Equal(after.Take(2 + 2 * withApp), steps.Skip(3));
            if (withApp == 1) Directory.Delete(Path.Combine(root, "app"));
        }
    }
}
