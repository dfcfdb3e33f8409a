using System;
using System.IO;

/// <summary>
/// Drops the version folders that are no longer needed: every one but the current
/// version and the one before it.
/// </summary>
public static class VersionPrune
{
    /// <summary>
    /// Deletes every folder in apps but those that current.txt and previous.txt name;
    /// with no current version nothing is deleted. Returns how many could not be deleted.
    /// </summary>
    public static int Prune(string apps)
    {
        string current = VersionFolders.ReadPointer(apps, VersionFolders.Current);
        // Without a current version nothing is deleted; otherwise every folder would go.
        if (current == null) return 0;
        string previous = VersionFolders.ReadPointer(apps, VersionFolders.Previous);
        int failed = 0;
        // Names compare case-insensitively, and a null previous matches nothing. Every other
        // folder is deleted, sealed or not, and a failure is counted without stopping the loop.
        foreach (string dir in Directory.GetDirectories(apps))
        {
            string name = Path.GetFileName(dir);
            if (string.Equals(name, current, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, previous, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                Directory.Delete(dir, true);
                Console.WriteLine("PRUNED\t" + name);
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR\tPRUNE\t" + name + ": " + e.Message);
                failed++;
            }
        }
        return failed;
    }
}
