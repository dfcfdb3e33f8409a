/*
 * Reads table rows straight out of a SQL Server .bak file by treating it as a stream of 8 KB
 * pages. Open scans the whole file once and indexes every page that passes a header check. Each
 * page is indexed by a 64-bit key, and type-1 pages are also grouped by the allocation unit they
 * belong to. Rows then works in order: TableIds finds the table's id in sysschobjs, then
 * syscolpars, sysrowsets and the column-layout catalogs describe its columns, then sysallocunits
 * names the data units. Records walks the slots of each allocated page in a unit, and Value
 * decodes each column from the raw record bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static PosImport;

/// <summary>
/// Чете .bak архива на SQL Server директно от файла, без SQL Server - реконструира
/// heap-страниците от данни (формат TAPE) и декодира редовете по метаданните в архива.
/// Поддържа некриптирани и некомпресирани архиви на SQL Server 2005 и по-нови.
/// </summary>
public sealed class BakReader : IDisposable
{
    /// <summary>
    /// Pages are read and indexed in whole 8192-byte units; every slot, PFS and header offset below
    /// is relative to the start of one such page.
    /// </summary>
    const int PageSize = 8192;

    // Каталогови таблици (AllocUnitId).
    const long AuSysAllocUnits = 7L << 16;
    /// <summary>
    /// Each constant uses the same layout as the owner id built in FindPages: high 16 bits shifted
    /// by 48 plus a 32-bit value shifted by 16.
    /// </summary>
    const long AuSysRowsets = 5L << 16;
    const long AuSysRowsetColumns2005 = 4L << 16;
    const long AuSysHobtColumns2005 = 13L << 16;
    const long AuSysRsCols = 3L << 16;
    const long AuSysSchObjs = (1L << 48) + (34L << 16);
    const long AuSysColPars = (1L << 48) + (41L << 16);

    readonly FileStream file;
    /// <summary>
    /// Maps a page key to the file offset of its last copy found by the scan, so a later duplicate
    /// overwrites an earlier one.
    /// </summary>
    readonly Dictionary<long, long> pageAt = new Dictionary<long, long>();
    /// <summary>
    /// Maps an allocation-unit id to the keys of its type-1 pages in file order; duplicate keys are
    /// removed at the end of FindPages.
    /// </summary>
    readonly Dictionary<long, List<long>> dataPages = new Dictionary<long, List<long>>();
    /// <summary>
    /// A failed or non-PFS lookup is cached as null, so each PFS page is read from disk at most
    /// once.
    /// </summary>
    readonly Dictionary<long, byte[]> pfsCache = new Dictionary<long, byte[]>();
    public int Version { get; private set; }
    Dictionary<string, int> tableIds;

    BakReader(FileStream file)
    {
        this.file = file;
    }

    public static BakReader Open(string path)
    {
        // Opens with a 64 KB buffer; if scanning fails, the stream is disposed before the
        // exception propagates.
        BakReader r = new BakReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16));
        try { r.FindPages(); return r; }
        catch { r.Dispose(); throw; }
    }

    public void Dispose() { file.Dispose(); }

    static readonly bool[] KnownType = MakeKnownTypes();
    static bool[] MakeKnownTypes()
    {
        bool[] k = new bool[256];
        // Page types the scanner accepts; a block whose type byte is not in this list is never
        // indexed.
        foreach (int t in new int[] { 1, 2, 3, 4, 7, 8, 9, 10, 11, 13, 15, 16, 17, 18, 19, 20 }) k[t] = true;
        return k;
    }

    // Проверка дали заглавието на позиция o прилича на страница на SQL Server.
    static bool LooksLikePage(byte[] b, int o)
    {
        // Byte 0 must be 1, and every header field must fall in a plausible range, so random
        // backup data is unlikely to be taken for a page.
        if (b[o] != 1 || !KnownType[b[o + 1]]) return false;
        int slots = BitConverter.ToInt16(b, o + 22),
            free = BitConverter.ToInt16(b, o + 28),
            offsets = BitConverter.ToInt16(b, o + 30),
            objId = BitConverter.ToInt32(b, o + 32),
            idx = BitConverter.ToInt16(b, o + 36);
        return idx >= 1 && idx < 32767 && objId >= 0 && slots >= 0 && slots <= 4048
            && offsets >= 96 && offsets <= PageSize && free >= 0 && free <= 8096;
    }

    // Сканира целия файл за страниците (страниците само се регистрират тук - редовете се четат по-късно,
    // когато картата за заетост вече е известна).
    void FindPages()
    {
        string sig = ReadAscii(0, 4);
        if (sig != "TAPE") throw new Exception("Файлът не е архив на SQL Server (.bak).");
        // Reads 513 pages at a time; because the next window starts where the inner loop stopped,
        // a page straddling two windows is found in the next window.
        byte[] buf = new byte[PageSize * 513];
        long bufAt = 0, len = file.Length;
        while (bufAt + PageSize <= len)
        {
            file.Position = bufAt;
            int got = ReadFully(buf, (int)Math.Min(buf.Length, len - bufAt));
            int o = 0;
            while (o + PageSize <= got)
            {
                // Matches advance a whole page; misses advance 512 bytes, so pages that do not
                // start on an 8 KB boundary of the file are still found.
                if (LooksLikePage(buf, o))
                {
                    int type = buf[o + 1],
                        objId = BitConverter.ToInt32(buf, o + 32),
                        idx = BitConverter.ToInt16(buf, o + 36);
                    // The 16-bit value at offset 36 goes in the high half and the 32-bit value at
                    // offset 32 in the low half; for 1 and 150 the key is 4294967446.
                    long key = ((long)idx << 32) + (uint)objId;
                    pageAt[key] = bufAt + o;
                    if (type == 1)
                    {
                        // Builds the same id format as the Au constants; values 1 at offset 6 and
                        // 34 at offset 24 give (1<<48)+(34<<16), which is AuSysSchObjs.
                        long owner = ((long)(ushort)BitConverter.ToInt16(buf, o + 6) << 48) + ((long)(uint)BitConverter.ToInt32(buf, o + 24) << 16);
                        List<long> list;
                        if (!dataPages.TryGetValue(owner, out list)) dataPages[owner] = list = new List<long>();
                        list.Add(key);
                    }
                    // The version comes only from the type-13 page with 9 at offset 32 and 1 at
                    // offset 36; without it the archive is rejected below.
                    if (type == 13 && objId == 9 && idx == 1) Version = BitConverter.ToInt16(buf, o + 100);
                    o += PageSize;
                }
                else o += 512;
            }
            // If fewer than a page of bytes were read, the position is moved 512 bytes ahead so
            // the outer loop still ends.
            if (o == 0) o = 512;
            bufAt += o;
        }
        if (pageAt.Count == 0 || Version == 0) throw new Exception("В архива не се намират страниците на базата - може би е компресиран или криптиран.");
        if (Version < 611) throw new Exception("Архивът е от SQL Server 2000 или по-стар (версия " + Version + ") - този формат не се чете без SQL Server.");
        // Дублираните страници (припокриващи се зони на файла) се махат.
        foreach (List<long> l in dataPages.Values)
        {
            HashSet<long> seen = new HashSet<long>();
            // Keeps the first occurrence of each key; Page always reads the offset stored in
            // pageAt, so repeated keys would only return the same page twice.
            l.RemoveAll(delegate(long k) { return !seen.Add(k); });
        }
    }

    string ReadAscii(long at, int count)
    {
        byte[] b = new byte[count];
        file.Position = at;
        ReadFully(b, count);
        return Encoding.ASCII.GetString(b);
    }

    /// <summary>
    /// Returns fewer than count bytes only at end of file; callers compare the result to the size
    /// they asked for.
    /// </summary>
    int ReadFully(byte[] b, int count)
    {
        int done = 0;
        while (done < count)
        {
            int n = file.Read(b, done, count - done);
            if (n <= 0) break;
            done += n;
        }
        return done;
    }

    /// <summary>
    /// Returns null for keys that were never indexed or for a page cut short by the end of the
    /// file.
    /// </summary>
    byte[] Page(long key)
    {
        long at;
        if (!pageAt.TryGetValue(key, out at)) return null;
        byte[] b = new byte[PageSize];
        file.Position = at;
        return ReadFully(b, PageSize) == PageSize ? b : null;
    }

    // Картата за заетост (PFS) - освободените страници остават в архива, но не се четат.
    bool Allocated(long key)
    {
        // PFS pages cover runs of 8088 pages: page 1 covers pages 0 to 8087, then page 8088 covers
        // the next run, and so on. Page 10000 is checked at byte 100+1912 of page 8088.
        long fileNo = key >> 32, pageNo = key & 0xFFFFFFFF;
        long interval = pageNo / 8088;
        long pfs = (fileNo << 32) + (interval == 0 ? 1 : interval * 8088);
        byte[] b;
        if (!pfsCache.TryGetValue(pfs, out b))
        {
            b = Page(pfs);
            if (b != null && b[1] != 11) b = null;
            pfsCache[pfs] = b;
        }
        // If the PFS page is missing or not of type 11, the page counts as allocated, so its rows
        // are still returned.
        if (b == null) return true;
        return (b[100 + pageNo % 8088] & 0x40) != 0;
    }

    sealed class Column
    {
        public int Id;
        public string Name;
        public int Type;
        public int Length;
        public int Precision, Scale;
        public int Collation;
        /// <summary>
        /// A negative value means a variable-length column stored in slot -LeafOffset-1; otherwise
        /// it is a byte offset from the record start.
        /// </summary>
        public int LeafOffset;
        /// <summary>
        /// One-based position in the record's null bitmap; zero or less means the column never
        /// reads as null.
        /// </summary>
        public int NullBit;
        public int BitPosition;
        public int PhysicalType;
        public bool Placed;
    }

    // Ред от страница с данни: фиксирана част, битова карта за NULL и границите на стойностите
    // на колоните с променлива дължина.
    sealed class Record
    {
        public byte[] P;
        public int Start;
        public int FixedEnd;
        public int Columns;
        public int NullBitmap;
        public int[] VarStart, VarEnd;
        public bool[] VarComplex;

        public bool IsNull(int nullBit)
        {
            // Any index at or past the stored column count reads as null; these are columns that
            // are missing from an older record.
            if (nullBit <= 0) return false;
            int i = nullBit - 1;
            if (i >= Columns) return true;
            return NullBitmap >= 0 && (P[NullBitmap + i / 8] & (1 << (i % 8))) != 0;
        }
        /// <summary>
        /// These readers skip the 4-byte record header, so offsets in catalog records count from
        /// the start of fixed data.
        /// </summary>
        public int I32(int o) { return BitConverter.ToInt32(P, Start + 4 + o); }
        public long I64(int o) { return BitConverter.ToInt64(P, Start + 4 + o); }
        public short I16(int o) { return BitConverter.ToInt16(P, Start + 4 + o); }
        public byte U8(int o) { return P[Start + 4 + o]; }
        /// <summary>
        /// FixedEnd counts from the record start, including the 4-byte header that the readers
        /// above skip.
        /// </summary>
        public int FixedSize { get { return FixedEnd - 4; } }
        public string VarUnicode(int v)
        {
            // Returns null when the slot is absent or complex; TableIds skips names that come back
            // null.
            if (v >= VarStart.Length || VarComplex[v]) return null;
            return Encoding.Unicode.GetString(P, VarStart[v], VarEnd[v] - VarStart[v]);
        }
    }

    IEnumerable<Record> Records(long auid)
    {
        List<long> pages;
        if (dataPages.TryGetValue(auid, out pages))
            foreach (long key in pages)
            {
                // Deallocated pages can still sit in the backup with stale rows, so they are
                // skipped before decoding.
                if (!Allocated(key)) continue;
                byte[] p = Page(key);
                if (p == null || p[1] != 1) continue;
                int slots = BitConverter.ToInt16(p, 22);
                for (int s = 0; s < slots; s++)
                {
                    // The slot array grows backward from the page end, two bytes per slot; slot 0
                    // is in the last two bytes.
                    int g = BitConverter.ToUInt16(p, PageSize - 2 * (s + 1));
                    if (g < 96 || g >= PageSize - 4) continue;
                    byte status = p[g];
                    int type = (status >> 1) & 7;
                    // Only record types 0 and 1 from status bits 1 to 3 are decoded; other record
                    // kinds are skipped.
                    if (type != 0 && type != 1) continue;
                    Record rec = new Record { P = p, Start = g, FixedEnd = BitConverter.ToUInt16(p, g + 2) };
                    if (rec.FixedEnd < 4 || g + rec.FixedEnd + 2 > PageSize)
                        throw new Exception("Повредена страница " + (key & 0xFFFFFFFF) + " в архива.");
                    rec.Columns = BitConverter.ToUInt16(p, g + rec.FixedEnd);
                    int q = g + rec.FixedEnd + 2;
                    // The bitmap takes one bit per column rounded up to whole bytes: 3 columns
                    // take 1 byte, 9 take 2.
                    if ((status & 0x10) != 0) { rec.NullBitmap = q; q += (rec.Columns + 7) / 8; }
                    else rec.NullBitmap = -1;
                    if ((status & 0x20) != 0)
                    {
                        int n = BitConverter.ToUInt16(p, q);
                        rec.VarStart = new int[n];
                        rec.VarEnd = new int[n];
                        rec.VarComplex = new bool[n];
                        // The first variable value starts right after the offset array. With the
                        // count at 111 and two offsets, it starts at 117. Stored ends 25 and 30
                        // with the record at 96 give ranges 117 to 121 and 121 to 126.
                        int prev = q + 2 + 2 * n;
                        for (int v = 0; v < n; v++)
                        {
                            int off = BitConverter.ToUInt16(p, q + 2 + 2 * v);
                            rec.VarComplex[v] = (off & 0x8000) != 0;
                            off = g + (off & 0x7FFF);
                            // Ends must not decrease or pass the page end; if they do, the page is
                            // reported as damaged and enumeration stops with an exception.
                            if (off < prev || off > PageSize)
                                throw new Exception("Повредена страница " + (key & 0xFFFFFFFF) + " в архива.");
                            rec.VarStart[v] = prev;
                            rec.VarEnd[v] = off;
                            prev = off;
                        }
                    }
                    else
                    {
                        rec.VarStart = new int[0];
                        rec.VarEnd = new int[0];
                        rec.VarComplex = new bool[0];
                    }
                    yield return rec;
                }
            }
    }

    Dictionary<string, int> TableIds()
    {
        // The dictionary is cached only after a successful load, so a failed load is retried on
        // the next call.
        if (tableIds != null) return tableIds;
        Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (Record r in Records(AuSysSchObjs))
        {
            if (r.FixedSize < 40) throw new Exception("Непознат формат на sysschobjs.");
            string name = r.VarUnicode(0);
            // Keeps only rows whose two type bytes are 'U' and a space; names are compared
            // case-insensitively, and a repeated name keeps the last id.
            if (name == null || r.U8(13) != 'U' || r.U8(14) != ' ') continue;
            ids[name] = r.I32(0);
        }
        if (ids.Count == 0) throw new Exception("В архива не се намират таблици.");
        tableIds = ids;
        return ids;
    }

    public bool HasTable(string name)
    {
        return TableIds().ContainsKey(name);
    }

    public IEnumerable<TableRow> Rows(string name, params string[] wanted)
    {
        int id;
        if (!TableIds().TryGetValue(name, out id)) throw new Exception("Няма таблица " + name + " в архива.");

        List<Column> all = new List<Column>();
        foreach (Record r in Records(AuSysColPars))
        {
            if (r.FixedSize < 41) throw new Exception("Непознат формат на syscolpars.");
            if (r.I32(0) != id || r.I16(4) != 0) continue;
            all.Add(new Column { Id = r.I32(6), Name = r.VarUnicode(0), Type = r.U8(10),
                Length = r.I16(15), Precision = r.U8(17), Scale = r.U8(18), Collation = r.I32(19) });
        }
        // Columns are ordered by id, so the default output order follows column ids.
        all.Sort(delegate(Column a, Column b) { return a.Id.CompareTo(b.Id); });

        List<long> rowsets = new List<long>();
        foreach (Record r in Records(AuSysRowsets))
        {
            if (r.FixedSize < 35) throw new Exception("Непознат формат на sysrowsets.");
            // Keeps rowsets of this table whose value at fixed offset 13 is at most 1.
            if (r.I32(9) != id || r.I32(13) > 1) continue;
            rowsets.Add(r.I64(0));
        }
        if (rowsets.Count == 0) throw new Exception("Таблицата " + name + " няма данни в архива.");

        Dictionary<int, Column> byId = new Dictionary<int, Column>();
        foreach (Column c in all) byId[c.Id] = c;
        // Layout is read from the first rowset only and applied to every data unit found below.
        PlaceColumns(rowsets[0], byId);
        foreach (Column c in all)
        {
            if (!c.Placed) throw new Exception("Колоната " + name + "." + c.Name + " не се намира в архива.");
            // A stored physical type that differs from the declared type stops the read instead of
            // decoding with the wrong size.
            if (c.PhysicalType != c.Type) throw new Exception("Колоната " + name + "." + c.Name + " е с непознат формат.");
        }

        // Данните може да са в няколко AllocUnit-а - по един за всеки дял.
        List<long> units = new List<long>();
        foreach (Record r in Records(AuSysAllocUnits))
        {
            if (r.FixedSize < 17) throw new Exception("Непознат формат на sysallocunits.");
            // Keeps units whose type byte is 1 and whose container id is one of the table's
            // rowsets.
            if (r.U8(8) != 1 || !rowsets.Contains(r.I64(9))) continue;
            units.Add(r.I64(0));
        }

        List<Column> cols = all;
        if (wanted != null && wanted.Length > 0)
        {
            cols = new List<Column>();
            foreach (string w in wanted)
            {
                Column c = all.Find(delegate(Column x) { return string.Equals(x.Name, w, StringComparison.OrdinalIgnoreCase); });
                if (c == null) throw new Exception("Няма колона " + name + "." + w + " в архива.");
                cols.Add(c);
            }
        }
        Dictionary<string, int> colOrdinal = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // If a name is asked for twice, its ordinal points to the last position.
        for (int i = 0; i < cols.Count; i++) colOrdinal[cols[i].Name] = i;

        foreach (long unit in units)
            foreach (Record rec in Records(unit))
            {
                object[] values = new object[cols.Count];
                // A new array is built for each row, so a TableRow stays valid after enumeration
                // moves on.
                for (int i = 0; i < cols.Count; i++) values[i] = Value(rec, cols[i]);
                yield return new TableRow(colOrdinal, values);
            }
    }

    // Разположението на колоните в реда: при по-стария формат (версия под 655) е в sysrowsetcolumns
    // и syshobtcolumns, иначе - в sysrscols.
    void PlaceColumns(long rowset, Dictionary<int, Column> byId)
    {
        // Versions below 655 take two steps: sysrowsetcolumns maps the column id to a second id,
        // and syshobtcolumns rows are matched on that second id. Newer versions match on the
        // column id directly.
        if (Version < 655)
        {
            Dictionary<int, Column> byColVersion = new Dictionary<int, Column>();
            foreach (Record r in Records(AuSysRowsetColumns2005))
            {
                if (r.FixedSize < 16) throw new Exception("Непознат формат на sysrowsetcolumns.");
                Column c;
                if (r.I64(0) != rowset || !byId.TryGetValue(r.I32(8), out c)) continue;
                byColVersion[r.I32(12)] = c;
            }
            foreach (Record r in Records(AuSysHobtColumns2005))
            {
                if (r.FixedSize < 37) throw new Exception("Непознат формат на syshobtcolumns.");
                Column c;
                if (r.I64(0) != rowset || !byColVersion.TryGetValue(r.I32(8), out c)) continue;
                c.PhysicalType = r.U8(18);
                c.LeafOffset = r.I16(27);
                c.BitPosition = r.U8(31);
                c.NullBit = r.I16(33);
                c.Placed = true;
            }
        }
        else
        {
            foreach (Record r in Records(AuSysRsCols))
            {
                if (r.FixedSize < 50) throw new Exception("Непознат формат на sysrscols.");
                Column c;
                if (r.I64(0) != rowset || !byId.TryGetValue(r.I32(8), out c)) continue;
                c.PhysicalType = r.U8(24);
                c.LeafOffset = r.I16(40);
                c.NullBit = r.I16(44);
                c.BitPosition = r.U8(48);
                c.Placed = true;
            }
        }
    }

    static object Value(Record r, Column c)
    {
        // Null is checked first; an absent variable slot, a complex value or a column past the
        // fixed part also yields DBNull.
        if (r.IsNull(c.NullBit)) return DBNull.Value;
        byte[] p = r.P;
        if (c.LeafOffset < 0)
        {
            // LeafOffset -1 is slot 0, -2 is slot 1.
            int slot = -c.LeafOffset - 1;
            if (slot >= r.VarStart.Length) return DBNull.Value;
            if (r.VarComplex[slot]) return DBNull.Value;
            return Variable(p, r.VarStart[slot], r.VarEnd[slot] - r.VarStart[slot], c);
        }
        int fixedSize = FixedSize(c);
        // Types with no fixed size here, or columns ending beyond this record's fixed part, give
        // DBNull and are not read.
        if (fixedSize <= 0 || c.LeafOffset + fixedSize > r.FixedEnd) return DBNull.Value;
        int o = r.Start + c.LeafOffset;
        switch (c.Type)
        {
            case 48: return p[o];
            case 52: return BitConverter.ToInt16(p, o);
            case 56: return BitConverter.ToInt32(p, o);
            case 127: return BitConverter.ToInt64(p, o);
            // Several bit columns can share one byte; BitPosition picks this column's bit.
            case 104: return (p[o] >> c.BitPosition & 1) != 0;
            case 59: return BitConverter.ToSingle(p, o);
            case 62: return BitConverter.ToDouble(p, o);
            case 60: return Money(BitConverter.ToInt64(p, o));
            case 122: return Money(BitConverter.ToInt32(p, o));
            case 106: case 108: return Decimal(p, o, fixedSize, c.Scale);
            case 58:
            {
                // Four bytes: minutes since midnight in the low two, days since 1900-01-01 in the
                // high two.
                DateTime dt = Base1900.AddDays(BitConverter.ToUInt16(p, o + 2));
                return dt.AddMinutes(BitConverter.ToUInt16(p, o));
            }
            case 61: return DateTime1900(p, o);
            case 40: return new DateTime(1, 1, 1).AddDays(Int24(p, o));
            case 41: return TimeSpan.FromTicks(Time(p, o, fixedSize, c.Scale));
            // The time bytes come first and the 3-byte day count last, so the date is read from
            // the final three bytes.
            case 42: return new DateTime(1, 1, 1).AddDays(Int24(p, o + fixedSize - 3)).AddTicks(Time(p, o, fixedSize - 3, c.Scale));
            case 36: return new Guid(Slice(p, o, 16));
            case 175: return Text(p, o, fixedSize, c.Collation);
            case 239: return Encoding.Unicode.GetString(p, o, fixedSize);
            default: return Slice(p, o, fixedSize);
        }
    }

    static object Variable(byte[] p, int o, int size, Column c)
    {
        switch (c.Type)
        {
            case 167: case 175: return Text(p, o, size, c.Collation);            // varchar, char
            case 231: case 239: return Encoding.Unicode.GetString(p, o, size);   // nvarchar, nchar
            case 173: case 189: return Slice(p, o, size);                        // binary, timestamp
            case 106: case 108: return Decimal(p, o, size, c.Scale);             // decimal, numeric
            // These values are stored off the row; only the in-row pointer is present, so DBNull
            // is returned.
            case 34: case 35: case 99: return DBNull.Value;                      // image, text, ntext - извън реда
            case 98: case 240: case 241: return DBNull.Value;                    // sql_variant, CLR типове, xml
            default: return Slice(p, o, size);
        }
    }

    static int FixedSize(Column c)
    {
        switch (c.Type)
        {
            case 48: return 1;    // t_int8
            case 52: return 2;    // t_int16
            case 56: return 4;    // t_int32
            case 127: return 8;   // t_int64
            case 104: return 1;   // bit
            case 59: return 4;    // t_float32
            case 62: return 8;    // t_float
            case 61: return 8;    // t_datetime
            case 122: return 4;   // t_smallmoney
            case 60: return 8;    // t_money
            case 58: return 4;    // t_smalldatetime
            case 36: return 16;   // t_guid
            case 40: return 3;    // t_date
            case 41: return TimeSize(c.Scale);
            case 42: return TimeSize(c.Scale) + 3;
            case 43: return TimeSize(c.Scale) + 5;
            // Types whose size depends on the declaration take the stored column length.
            case 106: case 108: case 173: case 175: case 189: case 239: return c.Length;
            default: return 0;
        }
    }

    static int TimeSize(int scale)
    {
        // Scale 0 to 2 uses 3 bytes, 3 to 4 uses 4 bytes and 5 to 7 uses 5 bytes.
        return scale <= 2 ? 3 : (scale <= 4 ? 4 : 5);
    }

    static long Time(byte[] p, int o, int size, int scale)
    {
        long ticks = 0;
        // Little-endian integer in units of 10^-scale seconds, scaled up to 100 ns ticks: scale 3
        // and value 1500 give 15,000,000 ticks, or 1.5 s.
        for (int i = size - 1; i >= 0; i--) ticks = (ticks << 8) | p[o + i];
        for (int s = scale; s < 7; s++) ticks *= 10;
        return ticks;
    }

    static int Int24(byte[] p, int o)
    {
        return p[o] | (p[o + 1] << 8) | (p[o + 2] << 16);
    }

    static decimal Money(long tenThousandths)
    {
        ulong v = (ulong)(tenThousandths < 0 ? -tenThousandths : tenThousandths);
        // The stored integer is in ten-thousandths, so scale 4 turns 12345 into 1.2345.
        return new decimal((int)(v & 0xFFFFFFFF), (int)(v >> 32), 0, tenThousandths < 0, 4);
    }

    static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

    // 1/300 секунди - колкото SQL Server смята, че трае една стъпка.
    static DateTime DateTime1900(byte[] p, int o)
    {
        int ticks = BitConverter.ToInt32(p, o);
        int days = BitConverter.ToInt32(p, o + 4);
        // Converts 1/300 s units to milliseconds and rounds: 300 units give 1000 ms, and 1 unit
        // gives 3 ms.
        return Base1900.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
    }

    static decimal Decimal(byte[] p, int o, int size, int scale)
    {
        // Byte 0 is the sign (1 for positive), followed by up to three little-endian 32-bit words.
        // Nine bytes 1, 0x39, 0x30, then zeros, at scale 2 give 123.45.
        if (size < 5) return 0M;
        bool positive = p[o] == 1;
        int v0 = BitConverter.ToInt32(p, o + 1),
            v1 = size >= 9 ? BitConverter.ToInt32(p, o + 5) : 0,
            v2 = size >= 13 ? BitConverter.ToInt32(p, o + 9) : 0;
        // System.Decimal holds only 96 bits, so a nonzero fourth word cannot be represented and is
        // rejected.
        if (size >= 17 && BitConverter.ToInt32(p, o + 13) != 0)
            throw new Exception("Число извън обхвата в архива.");
        return new decimal(v0, v1, v2, !positive, (byte)scale);
    }

    static byte[] Slice(byte[] p, int o, int size)
    {
        byte[] b = new byte[size];
        Buffer.BlockCopy(p, o, b, 0, size);
        return b;
    }

    static string Text(byte[] p, int o, int size, int collation)
    {
        return Encoding.GetEncoding(CodePage(collation)).GetString(p, o, size);
    }

    static int CodePage(int collation)
    {
        // A nonzero top byte picks the code page by range, and any value outside the listed ranges
        // falls back to 1252. Otherwise the low byte decides: 8 gives 1252, and anything else
        // gives 1251.
        int sortId = (collation >> 24) & 0xFF;
        if (sortId != 0)
        {
            if (sortId >= 104 && sortId <= 111) return 1251;
            if (sortId >= 80 && sortId <= 96) return 1250;
            if (sortId >= 30 && sortId <= 35) return 437;
            if (sortId >= 40 && sortId <= 49) return 850;
            return 1252;
        }
        int cpId = collation & 0xFF;
        return cpId != 0 ? (cpId == 8 ? 1252 : 1251) : 1251;
    }
}
