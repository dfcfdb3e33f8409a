using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

/// <summary>
/// The uninstaller's steps that CTRL36.exe hands to the version's own helper.
/// </summary>
public static class MarketPurge
{
    /// <summary>
    /// Removes what the program keeps outside its install folder: the data root, the
    /// device tool's folder and, in installFolder, the first-run seed. The uninstaller
    /// removes the rest of installFolder.
    /// </summary>
    public static int Run(string installFolder)
    {
        List<string> folders = new List<string>
        {
            ServiceNames.DataRoot(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CTRL36-Devices")
        };
        // Without an install folder the seed folder stays.
        if (installFolder != null) folders.Add(Path.Combine(installFolder, "seed"));
        try
        {
            // The first folder that cannot be deleted ends the loop with exit 2 and leaves the
            // later ones. A rerun skips those already gone.
            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder)) continue;
                Directory.Delete(folder, true);
                Console.WriteLine("PURGED\t" + folder);
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERROR\tPURGE\t" + e.Message);
            return 2;
        }
    }

    /// <summary>
    /// Zips the data root, less the program versions, beside it, where the purge does
    /// not reach.
    /// </summary>
    public static int BackupBeforeUninstall()
    {
        string root = ServiceNames.DataRoot();
        if (!Directory.Exists(root))
        {
            Console.WriteLine("NOTHING\tno data in " + root);
            return 0;
        }
        // The archive goes beside the root, not in it, so Run's deletion of the root leaves it and
        // the archive never contains itself. The name carries local time to the second, as
        // "<root>-backup-yyyyMMdd-HHmmss.zip".
        string zip = root + "-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip";
        try
        {
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    // Assumes root has no trailing separator. Entry names use forward slashes, as
                    // zip entry names do.
                    string name = file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    if (!name.StartsWith(VersionFolders.Folder + "/", StringComparison.OrdinalIgnoreCase))
                        archive.CreateEntryFromFile(file, name);
                }
        }
        catch (Exception e)
        {
            Console.WriteLine("ERROR\tBACKUP\t" + e.Message);
            return 2;
        }
        Console.WriteLine("BACKUP\t" + zip);
        return 0;
    }

    /// <summary>Says in the event log, under the installed service's name, that CTRL36 is being uninstalled.</summary>
    public static int NotifyUninstall()
    {
        try
        {
            // The service name is the event source, and writing fails when that source is not
            // registered and this account cannot create it.
            EventLog.WriteEntry(ServiceNames.InstalledServiceName(), "CTRL36 is being uninstalled.", EventLogEntryType.Information);
        }
        catch (Exception e)
        {
            Console.WriteLine("ERROR\tNOTIFY\t" + e.Message);
            return 2;
        }
        Console.WriteLine("NOTIFIED");
        return 0;
    }
}
