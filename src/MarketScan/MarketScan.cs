/*
 * Drives Windows Image Acquisition through late-bound COM to either list scanners or scan pages to
 * JPEG files, depending on the first command-line argument. Main parses the arguments and hands
 * off to List or Scan. Both walk the device manager's DeviceInfos, keep only entries whose Type is
 * 1, and read or write numeric properties through the shared helpers. Results go to standard
 * output as one line per scanner or per saved file. Any exception that escapes ends in Fail, which
 * prints a single ERROR line. Exit codes are 0 on success, 1 on an exception and 2 on bad usage.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

public static class MarketScan
{
    // WIA properties for scanner item (flatbed)
    private const int HorizontalResolution = 6147; // dpi
    private const int VerticalResolution = 6148;   // dpi
    private const int HorizontalExtent = 6151;     // pixels
    private const int VerticalExtent = 6152;       // pixels
    private const int PixelDataType = 4103;        // 3 = colour, 2 = grayscale
    private const int PagesToScan = 3096;          // scanner device
    private const int DocumentHandlingSelect = 3088;   // Feeder bit 1, Flatbed bit 2
    private const int DocumentHandlingStatus = 3087;   // bit 1 = feeder has paper
    private const int DocumentHandlingCapabilities = 3086; // bit 1 = has feeder, bit 2 = has flatbed

    // WIA transfer format for JPEG output
    private const string JpegFormat = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";

    public static int Main(string[] args)
    {
        // Console output is UTF-8 without a byte order mark, so the non-ASCII messages printed
        // later are encoded as UTF-8.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            if (args.Length > 0 && args[0].Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                return List();
            }
            if (args.Length >= 2 && args[0].Equals("scan", StringComparison.OrdinalIgnoreCase))
            {
                string folder = args[1];
                // An absent deviceId or a "-" gives null, which makes Connect take the first
                // scanner it finds.
                string deviceId = args.Length > 2 && args[2] != "-" ? args[2] : null;
                // A dpi that does not parse falls back to 200, so "abc" gives 200.
                int dpi = args.Length > 3 ? ParseInt(args[3], 200) : 200;
                // Any value other than "color" in any case gives grayscale, including "gray",
                // "colour" or a typo.
                bool colour = args.Length > 4 && args[4].Equals("color", StringComparison.OrdinalIgnoreCase);
                // The source is lowercased but not checked; Scan enables the feeder only for
                // "feeder" or "auto", so any other value behaves like flatbed.
                string source = args.Length > 5 ? args[5].ToLowerInvariant() : "auto";
                int maxPages = args.Length > 6 ? ParseInt(args[6], 20) : 20;
                return Scan(folder, deviceId, dpi, colour, source, maxPages);
            }
            Console.Error.WriteLine("usage: MarketScan.exe list | scan <folder> [deviceId] [dpi] [color|gray] [feeder|flatbed|auto] [maxPages]");
            return 2;
        }
        catch (Exception ex)
        {
            Fail(ex);
            return 1;
        }
    }

    static int List()
    {
        dynamic manager = New("WIA.DeviceManager");
        dynamic deviceInfos = manager.DeviceInfos;
        int count = 0;
        // WIA collections are 1-based, so the index runs from 1 to Count inclusive, and Count is
        // re-read on each pass.
        for (int i = 1; (int)deviceInfos.Count >= i; i++)
        {
            dynamic info = deviceInfos[i];
            if ((int)info.Type != 1) continue; // WiaDeviceTypeScanner
            string id = info.DeviceID;
            string name = PropertyOrDefault(info.Properties, "Name", id);
            string source = "flatbed";
            try
            {
                dynamic device = info.Connect();
                // A missing capabilities property reads as 2, which reports flatbed only; bit 1
                // marks a feeder and bit 2 a flatbed, so a value of 3 prints feeder+flatbed.
                int capabilities = (int)DeviceProperty(device, DocumentHandlingCapabilities, 2);
                bool feeder = (capabilities & 1) != 0;
                bool flatbed = (capabilities & 2) != 0;
                source = feeder && flatbed ? "feeder+flatbed" : feeder ? "feeder" : "flatbed";
            }
            catch (Exception)
            {
                // Capability flags are optional; keep the flatbed default.
            }
            // Prints one tab-separated line per scanner: the ID, the name (or the ID when no Name
            // property exists) and the source.
            Console.WriteLine(id + "\t" + name + "\t" + source);
            count++;
        }
        if (count == 0)
        {
            // With no scanners, a single placeholder line in the same three-column format is
            // printed, and the exit code is still 0.
            Console.WriteLine("NONE\tНяма намерен скенер\t-");
        }
        return 0;
    }

    static int Scan(string folder, string deviceId, int dpi, bool colour, string source, int maxPages)
    {
        Directory.CreateDirectory(folder);
        dynamic device = Connect(deviceId);
        // Image settings go on the first item, while document handling is set on the device
        // itself.
        dynamic item = device.Items[1];

        int capabilities = (int)DeviceProperty(device, DocumentHandlingCapabilities, 2);
        bool hasFeeder = (capabilities & 1) != 0;
        // In auto mode the feeder is used only when the device has one and reports paper in it; an
        // explicit "feeder" on a device without one is rejected below.
        bool useFeeder = source == "feeder" || (source == "auto" && hasFeeder && PaperInFeeder(device));
        if (useFeeder && !hasFeeder)
        {
            throw new InvalidOperationException("Този скенер няма подаващо устройство (ADF).");
        }

        SetProperty(item, HorizontalResolution, dpi);
        SetProperty(item, VerticalResolution, dpi);
        // The extents are the A4 size in inches times dpi, truncated: at 200 dpi that is 8.27*200
        // = 1654 and 11.69*200 = 2338 pixels. SetProperty skips any property the device lacks or
        // refuses.
        SetProperty(item, HorizontalExtent, (int)(8.27 * dpi));  // width A4 portrait
        SetProperty(item, VerticalExtent, (int)(11.69 * dpi));   // height A4 portrait
        SetProperty(item, PixelDataType, colour ? 3 : 2);
        // Devices without a feeder get no DocumentHandlingSelect write.
        if (hasFeeder)
        {
            SetProperty(device, DocumentHandlingSelect, useFeeder ? 1 : 2);
        }

        int page = 0;
        while (page < maxPages)
        {
            dynamic file;
            try
            {
                file = item.Transfer(JpegFormat);
            }
            catch (Exception error)
            {
                // Running out of paper after at least one page ends the batch normally. On the
                // first page, or for any other error, the exception goes up to Main and gives exit
                // code 1.
                if (page > 0 && IsOutOfPaper(error)) break;
                throw;
            }
            string output = Path.Combine(folder, "page-" + (page + 1).ToString(CultureInfo.InvariantCulture) + ".jpg");
            // An existing file with the same page number is deleted first, so SaveFile writes to a
            // fresh path.
            if (File.Exists(output)) File.Delete(output);
            file.SaveFile(output);
            Console.WriteLine(output);
            page++;
            // Flatbed scans stop after one page; feeder scans go on while the status still shows
            // paper, up to maxPages.
            if (!useFeeder || !PaperInFeeder(device)) break;
        }
        // A maxPages of zero or less skips the loop entirely, so it also ends here with an
        // exception.
        if (page == 0)
        {
            throw new InvalidOperationException("Скенерът не подаде нито една страница.");
        }
        return 0;
    }

    private static object Connect(string deviceId)
    {
        dynamic manager = New("WIA.DeviceManager");
        dynamic deviceInfos = manager.DeviceInfos;
        for (int i = 1; (int)deviceInfos.Count >= i; i++)
        {
            dynamic info = deviceInfos[i];
            if ((int)info.Type != 1) continue; // WiaDeviceTypeScanner
            // IDs are compared case-insensitively, and with a null deviceId the first scanner
            // wins.
            if (deviceId != null && !string.Equals((string)info.DeviceID, deviceId, StringComparison.OrdinalIgnoreCase)) continue;
            return info.Connect();
        }
        throw new InvalidOperationException(deviceId == null
            ? "Няма намерен скенер. Провери дали е включен и инсталиран в Windows."
            : "Скенерът не е намерен: " + deviceId);
    }

    /// <summary>
    /// Any failure reading the status counts as no paper, which ends the feeder loop and makes auto
    /// mode choose the flatbed.
    /// </summary>
    private static bool PaperInFeeder(dynamic device)
    {
        try
        {
            // With a fallback of 0, a device without the status property also reports no paper.
            int status = (int)DeviceProperty(device, DocumentHandlingStatus, 0);
            return (status & 1) != 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsOutOfPaper(Exception exception)
    {
        string message = exception.Message ?? string.Empty;
        // An error counts as out of paper if its message contains "paper" in any case or its
        // HResult equals this one fixed code.
        return message.IndexOf("paper", StringComparison.OrdinalIgnoreCase) >= 0 || exception.HResult == unchecked((int)0x80210003);
    }

    /// <summary>
    /// Writes to the first property with a matching ID; an absent property is ignored, and a
    /// refused write leaves the device's own value.
    /// </summary>
    private static void SetProperty(dynamic holder, int propertyId, int value)
    {
        dynamic properties = holder.Properties;
        for (int i = 1; i <= properties.Count; i++)
        {
            dynamic prop = properties[i];
            if ((int)prop.PropertyID == propertyId)
            {
                try { prop.Value = value; } catch (Exception) { /* read-only on this device, keep default */ }
                return;
            }
        }
    }

    private static object ItemProperty(object item, int propertyId, object fallback)
    {
        return ReadProperty(((dynamic)item).Properties, propertyId, fallback);
    }

    private static object DeviceProperty(object device, int propertyId, object fallback)
    {
        return ReadProperty(((dynamic)device).Properties, propertyId, fallback);
    }

    /// <summary>
    /// A linear search that returns the raw Value of the first property with a matching ID, or the
    /// fallback; callers cast the result to int.
    /// </summary>
    private static object ReadProperty(object properties, int propertyId, object fallback)
    {
        dynamic collection = properties;
        for (int index = 1; collection.Count >= index; index++)
        {
            dynamic property = collection[index];
            if ((int)property.PropertyID == propertyId) return property.Value;
        }
        return fallback;
    }

    /// <summary>
    /// Matches on the property Name rather than its ID, and converts the value to a string using
    /// the invariant culture.
    /// </summary>
    private static string PropertyOrDefault(object properties, string name, string fallback)
    {
        dynamic collection = properties;
        for (int index = 1; collection.Count >= index; index++)
        {
            dynamic property = collection[index];
            if (!string.Equals((string)property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            return Convert.ToString(property.Value, CultureInfo.InvariantCulture);
        }
        return fallback;
    }

    /// <summary>
    /// Creates a COM object from its ProgID; when the ProgID is not registered, the null type
    /// becomes an InvalidOperationException with a readable message.
    /// </summary>
    private static object New(string progId)
    {
        Type type = Type.GetTypeFromProgID(progId);
        if (type == null)
        {
            throw new InvalidOperationException("Windows Image Acquisition (WIA) не е налично на този компютър.");
        }
        return Activator.CreateInstance(type);
    }

    private static int ParseInt(string text, int fallback)
    {
        int value;
        // Accepts a plain integer in the invariant culture, so "300" gives 300, while "300dpi" or
        // an empty string gives the fallback.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
    }

    private static void Fail(Exception e)
    {
        // Reports the innermost exception's message, or its type name when the message is null.
        Exception inner = e;
        while (inner.InnerException != null) inner = inner.InnerException;
        string message = inner.Message;
        if (inner is TargetInvocationException && inner.InnerException != null)
        {
            message = inner.InnerException.Message;
        }
        // Line breaks are replaced with spaces so the error stays on one tab-prefixed line of
        // standard output.
        Console.WriteLine("ERROR\t" + ((message ?? inner.GetType().Name).Replace("\r", " ").Replace("\n", " ")));
    }
}
