/*
 * Helpers for tests that run a built executable from out/ under mono as a separate process with
 * its own environment variables, then collect its exit code and output. Root is found once, when
 * the class is first used, by walking up from the test binaries. Start builds the command line
 * that Program launches. Data gives an environment that points ProgramData and the mono event log
 * into a given temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Runs a built program from out/ under mono, with its own environment.
static class Run
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

    static string FindRoot(string dir)
    {
        // Trimming the trailing '/' makes GetDirectoryName return the parent folder rather than
        // the same folder.
        return File.Exists(Path.Combine(dir, "CTRL36.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
    }

    public static string Temp()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets its own empty
        // folder.
        string dir = Path.Combine(Path.GetTempPath(), "ctrl36-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static ProcessStartInfo Start(string exe, IDictionary<string, string> env, params string[] args)
    {
        // The executable path and each argument are wrapped in double quotes, so paths with spaces
        // stay single arguments.
        string line = "\"" + Path.Combine(Root, "out", exe) + "\"";
        foreach (string a in args) line += " \"" + a + "\"";
        ProcessStartInfo psi = new ProcessStartInfo("mono", line)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // A null env keeps the inherited environment unchanged; entries replace inherited
        // variables of the same name.
        foreach (KeyValuePair<string, string> e in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[e.Key] = e.Value;
        return psi;
    }

    // The exit code and what the program wrote, standard output first.
    public static Tuple<int, string> Program(string exe, IDictionary<string, string> env, params string[] args)
    {
        using (Process p = Process.Start(Start(exe, env, args)))
        {
            // The whole of standard output comes first, then standard error, not interleaved.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return Tuple.Create(p.ExitCode, output);
        }
    }

    // The environment with the data root under temp.
    public static Dictionary<string, string> Data(string temp)
    {
        // With a local: event log type, mono stores entries as files under temp/events, where the
        // notify test reads them.
        return new Dictionary<string, string> { { "ProgramData", temp }, { "MONO_EVENTLOG_TYPE", "local:" + Path.Combine(temp, "events") } };
    }
}
