/*
 * Reads a point-of-sale database from a SQL Server backup file and writes its articles, sales
 * summary, daily sales history and firms as one JSON object. Main checks the arguments and calls
 * ReadTremol, which first reads the backup directly through BakReader. If that fails and a SQL
 * Server instance is registered on the machine, it restores the backup into a temporary database
 * and reads it over a connection instead. Both sources sit behind ITables, so ReadTables and
 * ReadSalesHistory build the same result dictionary either way. Any failure becomes a JSON object
 * with a single "error" key, written to the output file and to standard output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
///   PosImport.exe - чете базата данни на Tremol POS от архив (.bak) и я записва като JSON.
/// </summary>
public static partial class PosImport
{
    // Временната база, в която се възстановява архивът при четене през SQL Server.
    private const string ImportDb = "MarketImport_Tremol";

    /// <summary>
    /// Exit codes: 2 when there are fewer than three arguments or the first is not "tremol", 0
    /// after the JSON is written, and 1 for any exception raised while reading or writing.
    /// </summary>
    public static int Main(string[] args)
    {
        // Console output is switched to UTF-8 without a byte order mark so the error JSON printed
        // below keeps non-ASCII text; a failure here is ignored and does not stop the import.
        try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
        if (args.Length < 3 || args[0] != "tremol")
        {
            Console.Error.WriteLine("usage: PosImport.exe tremol <backup.bak> <out.json>");
            return 2;
        }
        string backup = args[1];
        string output = args[2];
        try
        {
            Dictionary<string, object> data = ReadTremol(backup);
            JavaScriptSerializer js = new JavaScriptSerializer();
            // The serializer's default MaxJsonLength is far smaller than a full article list plus
            // history can be, so it is raised to the maximum.
            js.MaxJsonLength = int.MaxValue;
            File.WriteAllText(output, js.Serialize(data), new UTF8Encoding(false));
            return 0;
        }
        catch (Exception e)
        {
            Dictionary<string, object> err = new Dictionary<string, object>();
            err["error"] = e.Message;
            string json = new JavaScriptSerializer().Serialize(err);
            // Writing the error file can itself fail, for example on a bad output path; the same
            // JSON is still printed to standard output, so the caller always gets the message.
            try { File.WriteAllText(output, json, new UTF8Encoding(false)); } catch { }
            Console.Out.WriteLine(json);
            return 1;
        }
    }

    // ─────────────────────── връзка с инстанцията ───────────────────────

    // Инсталираните инстанции по РЕГИСТЪР (HKLM\...\Instance Names\SQL), в 64- и 32-битовия изглед.
    private static List<string> InstalledInstances()
    {
        // An instance can appear in both registry views, so each name is added only once.
        List<string> names = new List<string>();
        foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            try
            {
                // OpenBaseKey with an explicit view reads the 64-bit and the 32-bit registry
                // whatever the bitness of this process.
                using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                using (Microsoft.Win32.RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    // A missing key or any registry error just skips that view, so the result is
                    // empty when nothing is registered; ReadTremol relies on that to skip the SQL
                    // Server fallback.
                    if (key == null) continue;
                    foreach (string n in key.GetValueNames()) if (!names.Contains(n)) names.Add(n);
                }
            }
            catch { }
        }
        return names;
    }

    private static List<string> Instances()
    {
        // Registered instances come first, in registry order; the fixed names are appended only
        // when not already present.
        List<string> names = InstalledInstances();
        // обичайните имена се пробват накрая
        foreach (string extra in new[] { "SQLEXPRESS", "TREMOL", "TREMOLPOS", "MSSQLSERVER" })
            if (!names.Contains(extra)) names.Add(extra);
        return names;
    }

    private static SqlConnection Connect()
    {
        StringBuilder tried = new StringBuilder();
        foreach (string name in Instances())
        {
            // MSSQLSERVER is the default instance and is addressed as "."; every other name
            // becomes a named instance on the local machine, e.g. "SQLEXPRESS" gives
            // ".\SQLEXPRESS".
            string server = name == "MSSQLSERVER" ? "." : ".\\" + name;
            try
            {
                // Windows authentication into master with an 8-second connect timeout, so each
                // unreachable candidate fails quickly; the first connection that opens is returned
                // and the caller must dispose it.
                SqlConnection c = new SqlConnection("Data Source=" + server + ";Integrated Security=SSPI;Initial Catalog=master;Connect Timeout=8");
                c.Open();
                return c;
            }
            catch (Exception e) { tried.Append(server).Append(": ").Append(FirstLine(e.Message)).Append("; "); }
        }
        // Thrown only when every candidate failed; the message lists each server tried with the
        // first line of its error.
        throw new Exception("SQL Server не отговаря (" + tried + ")");
    }

    private static string FirstLine(string s)
    {
        // Cuts at the first '\n' and trims, so "Login failed.\r\nMore detail" becomes "Login
        // failed." with the trailing '\r' removed as well.
        int i = s.IndexOf('\n');
        return (i < 0 ? s : s.Substring(0, i)).Trim();
    }

    private static object Scalar(SqlConnection c, string sql, params SqlParameter[] ps)
    {
        using (SqlCommand cmd = new SqlCommand(sql, c))
        {
            // Queries get up to 600 seconds; Exec below allows 1200 because it runs RESTORE and
            // DROP.
            cmd.CommandTimeout = 600;
            cmd.Parameters.AddRange(ps);
            return cmd.ExecuteScalar();
        }
    }

    private static void Exec(SqlConnection c, string sql, params SqlParameter[] ps)
    {
        using (SqlCommand cmd = new SqlCommand(sql, c))
        {
            cmd.CommandTimeout = 1200;
            cmd.Parameters.AddRange(ps);
            cmd.ExecuteNonQuery();
        }
    }

    // ─────────────────────────── четене ───────────────────────────

    // Места, откъдето SQL Server може да прочете копие на архива:
    // C:\ProgramData\MarketPOS\import, папката Backup до папката с данни (ако я има) и накрая самата папка с данни.
    private static List<string> ReadablePlaces(string backup, string dataDir)
    {
        List<string> places = new List<string>();
        // Every candidate copy has the same name: the prefix plus the backup's file name, e.g.
        // "x.bak" becomes "MarketImport_x.bak".
        string name = "MarketImport_" + Path.GetFileName(backup);
        try
        {
            // The common application data folder is created if missing; if that fails this place
            // is simply left out.
            string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MarketPOS", "import");
            Directory.CreateDirectory(common);
            places.Add(Path.Combine(common, name));
        }
        catch { }
        try
        {
            // The sibling "Backup" folder of the data directory, e.g. ...\MSSQL\DATA gives
            // ...\MSSQL\Backup; it is used only when it already exists, and any path error skips
            // it.
            string backupDir = Path.Combine(Path.GetDirectoryName(dataDir), "Backup");
            if (Directory.Exists(backupDir)) places.Add(Path.Combine(backupDir, name));
        }
        catch { }
        // The data directory itself is always added last and is the final place tried.
        places.Add(Path.Combine(dataDir, name));
        return places;
    }

    private static Dictionary<string, object> ReadTremol(string backup)
    {
        // A missing file is reported at once and never reaches the SQL Server fallback.
        if (!File.Exists(backup)) throw new Exception("Файлът не съществува: " + backup);

        // 1) Направо от файла; 2) при неуспех - през SQL Server.
        try
        {
            // The direct file read is tried first and does not need SQL Server; the reader is
            // disposed when reading ends or fails.
            using (BakReader bak = BakReader.Open(backup))
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                ReadTables(new FileTables(bak), result);
                return result;
            }
        }
        catch (NotTremolException) { throw; }
        catch (Exception fileErr)
        {
            // Няма SQL Server - няма втори опит.
            if (InstalledInstances().Count == 0) throw new Exception("Архивът не можа да се прочете: " + fileErr.Message);
            // NotTremolException passes through both stages unchanged so its message reaches the
            // user; any other error from both attempts is merged into one message.
            try { return ReadWithSqlServer(backup); }
            catch (NotTremolException) { throw; }
            catch (Exception sqlErr) { throw new Exception("Архивът не можа да се прочете: " + fileErr.Message + " Опитът през SQL Server също не успя: " + FirstLine(sqlErr.Message)); }
        }
    }

    private static Dictionary<string, object> ReadWithSqlServer(string backup)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        // This master connection serves the file list query, the restore and the cleanup in the
        // finally block.
        using (SqlConnection master = Connect())
        {
            // The "instance" key is set only on this path, naming the server that restored the
            // backup.
            result["instance"] = master.DataSource; // кой сървър е възстановил архива
            // Database 1, file 1 is master's primary data file; its folder becomes the directory
            // where the restored files are placed.
            string dataDir = (string)Scalar(master, "SELECT physical_name FROM sys.master_files WHERE database_id = 1 AND file_id = 1");
            dataDir = Path.GetDirectoryName(dataDir);

            // Архивът се копира на първото място, откъдето сървърът успее да прочете списъка с файловете му.
            List<string> places = ReadablePlaces(backup, dataDir);
            List<string> moves = new List<string>();
            string copied = null;
            StringBuilder tried = new StringBuilder();
            // Each place is tried in order: copy the backup there, overwriting any older copy, and
            // ask the server for its file list. The first place that succeeds is kept, and its
            // file list gives one MOVE clause per logical file.
            foreach (string place in places)
            {
                try
                {
                    File.Copy(backup, place, true);
                    using (SqlCommand cmd = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @f", master))
                    {
                        cmd.CommandTimeout = 600;
                        cmd.Parameters.AddWithValue("@f", place);
                        using (SqlDataReader rd = cmd.ExecuteReader())
                            while (rd.Read())
                            {
                                string logical = rd["LogicalName"].ToString();
                                string type = rd["Type"].ToString();
                                // Log files (type "L") get .ldf and every other type .mdf; e.g. a
                                // data file with logical name "Pos Data" goes to
                                // MarketImport_Tremol_Pos_Data.mdf in the data directory. Single
                                // quotes are doubled because the clause is pasted into the SQL
                                // text.
                                string ext = type == "L" ? ".ldf" : ".mdf";
                                moves.Add("MOVE N'" + logical.Replace("'", "''") + "' TO N'" + Path.Combine(dataDir, "MarketImport_Tremol_" + Safe(logical) + ext).Replace("'", "''") + "'");
                            }
                    }
                    copied = place; // възстановява се от това копие
                    break;
                }
                catch (Exception e)
                {
                    tried.Append(place).Append(": ").Append(FirstLine(e.Message)).Append("; ");
                    // A copy the server could not read is deleted before the next place is tried.
                    try { File.Delete(place); } catch { }
                }
            }
            // Without a readable copy or any files to move, a restore cannot be built; the message
            // lists every place with its error.
            if (copied == null || moves.Count == 0) throw new Exception("SQL Server не отвори архива (" + tried + ")");

            try
            {
                // A database left over from an earlier run is dropped first; REPLACE in the
                // restore also lets it overwrite existing files.
                DropImportDb(master);
                Exec(master, "RESTORE DATABASE [" + ImportDb + "] FROM DISK = @f WITH " + string.Join(", ", moves.ToArray()) + ", REPLACE, RECOVERY", new SqlParameter("@f", copied));
                // Reuses the connection string built by Connect, with only the catalog switched
                // from master to the restored database.
                using (SqlConnection db = new SqlConnection(master.ConnectionString.Replace("Initial Catalog=master", "Initial Catalog=" + ImportDb)))
                {
                    db.Open();
                    ReadTables(new SqlTables(db), result);
                }
            }
            finally
            {
                // Cleanup always runs, on success or failure; its own errors are ignored so they
                // cannot replace the exception that caused the failure.
                try { DropImportDb(master); } catch { }
                try { File.Delete(copied); } catch { }
            }
        }
        return result;
    }

    private static string Safe(string s)
    {
        StringBuilder b = new StringBuilder();
        // Every character that is not a letter or digit becomes '_', e.g. "Pos-Data 1" gives
        // "Pos_Data_1", which keeps file names valid.
        foreach (char ch in s) b.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return b.ToString();
    }

    private static void DropImportDb(SqlConnection master)
    {
        // Dropping only when the database exists keeps this usable before a restore; SINGLE_USER
        // WITH ROLLBACK IMMEDIATE disconnects other sessions so the DROP is not blocked.
        object exists = Scalar(master, "SELECT COUNT(*) FROM sys.databases WHERE name = @n", new SqlParameter("@n", ImportDb));
        if (Convert.ToInt32(exists) > 0)
            Exec(master, "ALTER DATABASE [" + ImportDb + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [" + ImportDb + "]");
    }

    private static bool IsZero(object v)
    {
        // Null and DBNull count as not zero, so callers that keep only rows with IsZero(Deleted)
        // also skip rows whose Deleted is null.
        return v != null && v != DBNull.Value && Convert.ToDecimal(v) == 0;
    }

    /// <summary>
    /// Null and DBNull never match; otherwise the comparison ignores case as well as trailing
    /// spaces.
    /// </summary>
    private static bool SqlEquals(object v, string text)
    {
        // SQL "=" игнорира краищните интервали ('F' = 'F   ')
        return v != null && v != DBNull.Value && string.Equals(v.ToString().TrimEnd(), text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each lookup table is read in its own try, so a missing or failing table only leaves its map
    /// empty and articles fall back to defaults. The Articles read is not guarded, so an error
    /// there fails the whole import.
    /// </summary>
    private static void ReadTables(ITables db, Dictionary<string, object> result)
    {
        // Без таблица Articles това не е базата на Tremol POS.
        if (!db.HasTable("Articles"))
            throw new NotTremolException("В този архив няма таблица с артикули - това не е базата на Tremol POS (TremolPos_….bak). Файлът TremolLog_….bak е само дневник и не е нужен.");

        // ДДС групи: ставка в проценти и буква.
        Dictionary<int, decimal> fgPercent = new Dictionary<int, decimal>();
        Dictionary<int, string> fgLetter = new Dictionary<int, string>();
        try
        {
            foreach (TableRow fg in db.Rows("FiscalGroups", "FiscalGroupID", "Percent", "Letter", "LanguageID"))
            {
                // При няколко реда за едно ID предимство има редът с LanguageID='BG'.
                int id = Convert.ToInt32(fg["FiscalGroupID"]);
                // The first row for an id is taken, and any later row with LanguageID "BG"
                // overwrites it, so the last BG row wins.
                if (!fgPercent.ContainsKey(id) || fg["LanguageID"].ToString().Trim() == "BG")
                {
                    // The stored fraction is scaled to percent, e.g. 0.2 gives 20; a null rate
                    // gives 0.
                    fgPercent[id] = fg["Percent"] == DBNull.Value ? 0 : Convert.ToDecimal(fg["Percent"]) * 100;
                    fgLetter[id] = fg["Letter"] == DBNull.Value ? "" : fg["Letter"].ToString().Trim();
                }
            }
        }
        catch { }

        Dictionary<int, string> measures = new Dictionary<int, string>();
        Dictionary<int, bool> useScales = new Dictionary<int, bool>();
        try
        {
            foreach (TableRow m in db.Rows("Measures", "MeasureID", "MeasureText", "UseScales"))
            {
                int id = Convert.ToInt32(m["MeasureID"]);
                measures[id] = m["MeasureText"].ToString().Trim();
                // A null UseScales counts as false.
                useScales[id] = m["UseScales"] != DBNull.Value && Convert.ToBoolean(m["UseScales"]);
            }
        }
        catch { }

        Dictionary<int, string> groups = new Dictionary<int, string>();
        try
        {
            // Only non-deleted groups whose SystemName is "ARTICLES" are kept, keyed by GroupID.
            foreach (TableRow g in db.Rows("Groups", "GroupID", "Name", "Deleted", "SystemName"))
                if (IsZero(g["Deleted"]) && SqlEquals(g["SystemName"], "ARTICLES")) groups[Convert.ToInt32(g["GroupID"])] = g["Name"].ToString().Trim();
        }
        catch { }

        // Бутони: взимаме разположението на РОЛЯТА С НАЙ-МНОГО ЗАПИСИ.
        Dictionary<int, int> btnGroup = new Dictionary<int, int>();
        Dictionary<int, int> btnCode = new Dictionary<int, int>();
        try
        {
            List<TableRow> buttons = new List<TableRow>(db.Rows("ArticleOnButtons", "RoleID", "Group", "Button", "ArticleID"));
            Dictionary<int, int> byRole = new Dictionary<int, int>();
            // Counts button rows per RoleID.
            foreach (TableRow b in buttons) { int r = Convert.ToInt32(b["RoleID"]); byRole[r] = (byRole.ContainsKey(r) ? byRole[r] : 0) + 1; }
            int principal = -1;
            // Picks the role with the most rows, e.g. role 1 with 40 and role 2 with 55 gives 2;
            // on a tie the role met first in the dictionary stays. With no rows it stays -1 and no
            // button is taken.
            foreach (KeyValuePair<int, int> kv in byRole) if (principal < 0 || kv.Value > byRole[principal]) principal = kv.Key;
            foreach (TableRow b in buttons)
                if (Convert.ToInt32(b["RoleID"]) == principal)
                {
                    int art = Convert.ToInt32(b["ArticleID"]);
                    // If an article sits on several buttons of that role, the last row read wins.
                    btnGroup[art] = Convert.ToInt32(b["Group"]);
                    // A null Button still records the article's group but leaves its button code
                    // out.
                    if (b["Button"] != DBNull.Value) btnCode[art] = Convert.ToInt32(b["Button"]);
                }
        }
        catch { }

        // Баркодове: основният у Articles си остава, останалите от Barcodes се прибавят.
        Dictionary<int, List<string>> extraBarcodes = new Dictionary<int, List<string>>();
        try
        {
            foreach (TableRow b in db.Rows("Barcodes", "ArticleID", "Barcode", "Deleted"))
                if (IsZero(b["Deleted"]))
                {
                    int aid = Convert.ToInt32(b["ArticleID"]);
                    if (!extraBarcodes.ContainsKey(aid)) extraBarcodes[aid] = new List<string>();
                    // Duplicates are kept here and removed when merged with the article's own
                    // barcode.
                    extraBarcodes[aid].Add(b["Barcode"].ToString().Trim());
                }
        }
        catch { }

        Dictionary<int, decimal> stock = new Dictionary<int, decimal>();
        try
        {
            // Stock is the sum of QuantityInStock over non-deleted, non-void supply rows, e.g. 5
            // and 3.5 give 8.5; a null quantity adds nothing but still gives the article a stock
            // entry.
            foreach (TableRow sd in db.Rows("SupplyDetails", "ArticleID", "QuantityInStock", "Deleted", "Void"))
                if (IsZero(sd["Deleted"]) && IsZero(sd["Void"]) && sd["ArticleID"] != DBNull.Value)
                {
                    int aid = Convert.ToInt32(sd["ArticleID"]);
                    decimal q = stock.ContainsKey(aid) ? stock[aid] : 0;
                    if (sd["QuantityInStock"] != DBNull.Value) q += Convert.ToDecimal(sd["QuantityInStock"]);
                    stock[aid] = q;
                }
        }
        catch { }

        List<TableRow> articleRows = new List<TableRow>();
        // All columns are read, because which optional columns exist is checked per row with Has
        // below.
        foreach (TableRow a in db.Rows("Articles"))
            if (IsZero(a["Deleted"])) articleRows.Add(a);
        // Sorting by ArticleID keeps the output order stable whichever reader produced the rows.
        articleRows.Sort(delegate (TableRow x, TableRow y) { return Convert.ToInt32(x["ArticleID"]).CompareTo(Convert.ToInt32(y["ArticleID"])); });

        List<object> articles = new List<object>();
        // Най-новата дата на промяна в базата.
        DateTime newest = DateTime.MinValue;
        foreach (TableRow a in articleRows)
        {
            int id = Convert.ToInt32(a["ArticleID"]);
            Dictionary<string, object> art = new Dictionary<string, object>();
            art["id"] = id;
            art["name"] = a["Name"].ToString().Trim();
            // NameFP - името, печатано от фискалния принтер (може да се различава).
            art["nameFP"] = a.Has("NameFP") ? a["NameFP"].ToString().Trim() : "";
            // Optional columns are converted only when the row has them; a missing Code is written
            // as null.
            art["code"] = a.Has("Code") ? (object)Convert.ToInt32(a["Code"]) : null;
            List<string> barcodes = new List<string>();
            // The article's own barcode comes first, when not blank; extra barcodes follow in read
            // order with duplicates skipped.
            if (a.Has("Barcode") && a["Barcode"].ToString().Trim().Length > 0) barcodes.Add(a["Barcode"].ToString().Trim());
            if (extraBarcodes.ContainsKey(id))
                foreach (string b in extraBarcodes[id])
                    if (!barcodes.Contains(b)) barcodes.Add(b);
            art["barcodes"] = barcodes;
            art["priceBuy"] = a.Has("PriceBuy") ? Convert.ToDecimal(a["PriceBuy"]) : 0;
            art["priceSell"] = a.Has("PriceSell") ? Convert.ToDecimal(a["PriceSell"]) : 0;
            int fg = a.Has("FiscalGroupID") ? Convert.ToInt32(a["FiscalGroupID"]) : -1;
            // An unknown or missing fiscal group (-1 when the column is absent) falls back to 20
            // percent with an empty letter.
            art["vatPercent"] = fgPercent.ContainsKey(fg) ? fgPercent[fg] : 20;
            art["vatLetter"] = fgLetter.ContainsKey(fg) ? fgLetter[fg] : "";
            int mid = a.Has("MeasureID") ? Convert.ToInt32(a["MeasureID"]) : -1;
            // Unknown measures get a fixed default text and are never weighed.
            art["measure"] = measures.ContainsKey(mid) ? measures[mid] : "бр.";
            art["scales"] = useScales.ContainsKey(mid) && useScales[mid]; // мярката се тегли на везна
            art["weight"] = a.Has("Weight") ? (object)Convert.ToDecimal(a["Weight"]) : null;
            // A missing Active column counts as active.
            art["active"] = !a.Has("Active") || Convert.ToBoolean(a["Active"]);
            int g = a.Has("AccountGroupID") ? Convert.ToInt32(a["AccountGroupID"]) : -1;
            art["group"] = groups.ContainsKey(g) ? groups[g] : null;
            art["buttonGroup"] = btnGroup.ContainsKey(id) ? (object)btnGroup[id] : null;
            art["button"] = btnCode.ContainsKey(id) ? (object)btnCode[id] : null;
            art["stock"] = stock.ContainsKey(id) ? (object)stock[id] : null;
            art["durabilityDays"] = a.Has("DurabilityDays") ? (object)Convert.ToInt32(a["DurabilityDays"]) : null;
            // newest tracks the latest insert or update date over all kept articles; the last sale
            // date is compared with it later.
            foreach (string field in new string[] { "DateUpdate", "DateInsert" })
                if (a.Has(field))
                {
                    DateTime d = Convert.ToDateTime(a[field]);
                    if (d > newest) newest = d;
                }
            articles.Add(art);
        }
        result["articles"] = articles;

        // Продажби: брой, период и сбор; после дневната история.
        try
        {
            // Non-deleted sales are counted and their Total summed, including sales without a
            // date; the date range comes only from dated sales.
            int saleCount = 0; DateTime saleFirst = DateTime.MaxValue, saleLast = DateTime.MinValue; decimal saleTotal = 0;
            foreach (TableRow s in db.Rows("Sales", "Date", "Total", "Deleted"))
            {
                if (!IsZero(s["Deleted"])) continue;
                saleCount++;
                bool hasDate = s["Date"] != DBNull.Value;
                DateTime d = hasDate ? Convert.ToDateTime(s["Date"]) : DateTime.MinValue;
                if (hasDate && d < saleFirst) saleFirst = d;
                if (hasDate && d > saleLast) saleLast = d;
                if (s["Total"] != DBNull.Value) saleTotal += Convert.ToDecimal(s["Total"]);
            }
            // MaxValue and MinValue mark "no dated sale", which gives null first and last instead
            // of a sentinel date.
            result["sales"] = new Dictionary<string, object>()
            {
                { "count", saleCount },
                { "first", saleFirst == DateTime.MaxValue ? null : saleFirst.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { "last", saleLast == DateTime.MinValue ? null : saleLast.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { "total", saleTotal },
            };
            // A sale later than any article change moves the newest date forward.
            if (saleLast > newest) newest = saleLast;
        }
        catch { }

        // History has its own try inside ReadSalesHistory, so failing to build it loses only the
        // "history" key.
        ReadSalesHistory(db, result);

        // Фирми с ЕИК (Bulstat).
        List<object> firms = new List<object>();
        try
        {
            foreach (TableRow f in db.Rows("Firms", "Name", "Bulstat", "EUVAT", "Deleted"))
            {
                if (!IsZero(f["Deleted"])) continue;
                // Firms without a Bulstat value, or with only spaces, are left out.
                if (f["Bulstat"] == DBNull.Value || f["Bulstat"].ToString().TrimEnd().Length == 0) continue;
                Dictionary<string, object> fr = new Dictionary<string, object>();
                fr["name"] = f["Name"].ToString().Trim();
                fr["eik"] = f["Bulstat"].ToString().Trim();
                // A null EUVAT is written as null, not as an empty string.
                fr["vat"] = f["EUVAT"] == DBNull.Value ? null : f["EUVAT"].ToString().Trim();
                firms.Add(fr);
            }
        }
        catch { }
        result["firms"] = firms;
        // Null when neither articles nor sales gave any date.
        result["newest"] = newest == DateTime.MinValue ? null : newest.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    ///   Дневна история: какво количество от кой артикул е продадено в кой ден и списък с дните, в които има
    ///   продажби. Вземат се само продажби с тип F или S.
    /// </summary>
    private static void ReadSalesHistory(ITables db, Dictionary<string, object> result)
    {
        try
        {
            // Денят на всяка валидна продажба (F/S), по SaleID - редовете на SaleDetails идват после.
            Dictionary<int, string> dayOf = new Dictionary<int, string>();
            // yyyy-MM-dd strings sort by date under ordinal comparison, so days come out in order.
            SortedSet<string> days = new SortedSet<string>(StringComparer.Ordinal);
            foreach (TableRow s in db.Rows("Sales", "SaleID", "Date", "Type", "Deleted"))
            {
                if (!IsZero(s["Deleted"])) continue;
                // Only sale types F and S count, matched without regard to case or trailing
                // spaces.
                if (!(SqlEquals(s["Type"], "F") || SqlEquals(s["Type"], "S"))) continue;
                if (s["Date"] == DBNull.Value) continue;
                DateTime d = Convert.ToDateTime(s["Date"]);
                string day = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                days.Add(day);
                // A dated sale without SaleID still adds its day to days but cannot be linked to
                // detail rows.
                if (s["SaleID"] != DBNull.Value) dayOf[Convert.ToInt32(s["SaleID"])] = day;
            }

            // [ден][ArticleID] = количество.
            SortedDictionary<string, SortedDictionary<int, decimal>> sold = new SortedDictionary<string, SortedDictionary<int, decimal>>(StringComparer.Ordinal);
            foreach (TableRow d in db.Rows("SaleDetails", "SaleID", "ArticleID", "Quantity", "Deleted"))
            {
                if (!IsZero(d["Deleted"])) continue;
                if (d["ArticleID"] == DBNull.Value || d["SaleID"] == DBNull.Value || d["Quantity"] == DBNull.Value) continue;
                string day;
                // Detail rows whose sale was deleted, of another type, undated or absent are
                // dropped here.
                if (!dayOf.TryGetValue(Convert.ToInt32(d["SaleID"]), out day)) continue;
                SortedDictionary<int, decimal> map;
                if (!sold.TryGetValue(day, out map)) sold[day] = map = new SortedDictionary<int, decimal>();
                int aid = Convert.ToInt32(d["ArticleID"]);
                decimal prev;
                map.TryGetValue(aid, out prev);
                // Quantities add up per day and article, e.g. two rows of 2 and 1.5 for article 7
                // on one day give 3.5.
                map[aid] = prev + Convert.ToDecimal(d["Quantity"]);
            }

            // Плоска кодировка: всеки ред е [артикул, ден, количество].
            List<object> lines = new List<object>();
            // Lines come out ordered by day, then by article id, each as [article id, day,
            // quantity].
            foreach (KeyValuePair<string, SortedDictionary<int, decimal>> day in sold)
                foreach (KeyValuePair<int, decimal> line in day.Value)
                    lines.Add(new object[] { line.Key, day.Key, line.Value });

            result["history"] = new Dictionary<string, object>()
            {
                { "days", new List<string>(days) },
                { "lines", lines },
            };
        }
        catch { }
    }

    // ─────────────── два читеца: файл и SQL Server ───────────────

    private interface ITables
    {
        /// <summary>
        /// True when the table can be read from this source; ReadTables checks Articles with it
        /// first.
        /// </summary>
        bool HasTable(string name);
        /// <summary>
        /// Yields rows with only the named columns, or every column when none are given.
        /// </summary>
        IEnumerable<TableRow> Rows(string table, params string[] columns);
    }

    /// <summary>
    /// Signals a backup that holds another database; ReadTremol rethrows it unchanged and skips the
    /// SQL Server fallback for it.
    /// </summary>
    private sealed class NotTremolException : Exception
    {
        public NotTremolException(string message) : base(message) { }
    }

    /// <summary>
    /// Forwards to BakReader without owning it; ReadTremol's using block disposes the reader.
    /// </summary>
    private sealed class FileTables : ITables
    {
        private readonly BakReader bak;
        public FileTables(BakReader bak) { this.bak = bak; }
        public bool HasTable(string name) { return bak.HasTable(name); }
        public IEnumerable<TableRow> Rows(string table, params string[] columns) { return bak.Rows(table, columns); }
    }

    /// <summary>
    /// Reads from the restored database over an open connection that ReadWithSqlServer owns and
    /// disposes.
    /// </summary>
    private sealed class SqlTables : ITables
    {
        private readonly SqlConnection db;
        public SqlTables(SqlConnection db) { this.db = db; }

        public bool HasTable(string name)
        {
            // OBJECT_ID returns NULL for an unknown name, which arrives as DBNull.Value.
            return Scalar(db, "SELECT OBJECT_ID(@n)", new SqlParameter("@n", name)) != DBNull.Value;
        }

        // Имената на колоните и таблицата се ограждат с [], без колони се чете "*".
        public IEnumerable<TableRow> Rows(string table, params string[] columns)
        {
            List<string> quoted = new List<string>();
            foreach (string c in columns) quoted.Add("[" + c + "]");
            // E.g. Rows("Measures", "MeasureID", "MeasureText") runs SELECT [MeasureID],
            // [MeasureText] FROM [Measures].
            string sql = "SELECT " + (quoted.Count == 0 ? "*" : string.Join(", ", quoted.ToArray())) + " FROM [" + table + "]";
            using (SqlCommand cmd = new SqlCommand(sql, db))
            {
                cmd.CommandTimeout = 600;
                using (SqlDataReader rd = cmd.ExecuteReader())
                {
                    // Column lookup ignores case, so callers can name columns in any case.
                    Dictionary<string, int> ord = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < rd.FieldCount; i++) ord[rd.GetName(i)] = i;
                    while (rd.Read())
                    {
                        // A new array per row is needed because callers keep rows in lists after
                        // the reader moves on.
                        object[] values = new object[rd.FieldCount];
                        rd.GetValues(values);
                        // Rows are yielded lazily, so the command and reader stay open until the
                        // caller's loop ends or is disposed.
                        yield return new TableRow(ord, values);
                    }
                }
            }
        }
    }
}
