/*
 * Builds a backup image in memory for the tests. The constructor writes the leading tag and the
 * boot page. Each Table call takes the next object id, queues that table's catalog rows and writes
 * its data pages at once. Bytes then appends the queued catalog pages and returns the image. Every
 * page goes through Pages and Flush, which number pages in write order from nextPage. Call Table
 * for every table before Bytes, because Bytes writes the queued catalog lists each time it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Writes a SQL Server backup the way BakReader reads one: "TAPE" at 0, then 8 KB pages at 512-byte
// steps - the boot page, data pages for each table (a heap, every column in the row) and the
// catalog rows of sysschobjs, syscolpars, sysrowsets, sysrscols and sysallocunits that describe them.
sealed class BakWriter
{
    const int PageSize = 8192;
    /// <summary>
    /// Type ids written into both the colpars and the rscols rows; a column type missing from this
    /// map makes Table throw KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<string, byte> Types = new Dictionary<string, byte>
    {
        { "int", 56 }, { "bit", 104 }, { "money", 60 }, { "decimal", 106 }, { "datetime", 61 }, { "nvarchar", 231 }
    };
    /// <summary>
    /// Day zero for datetime values: 1900-01-02 is stored as day 1.
    /// </summary>
    static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

    readonly MemoryStream file = new MemoryStream();
    /// <summary>
    /// Catalog rows queued by Table and written only by Bytes, one list per catalog object, in the
    /// order the tables were added.
    /// </summary>
    readonly List<byte[]> schobjs = new List<byte[]>(), colpars = new List<byte[]>(), rowsets = new List<byte[]>(),
        rscols = new List<byte[]>(), allocunits = new List<byte[]>();
    /// <summary>
    /// Page ids go to data pages in write order; object ids go to tables, so the first table is
    /// 1000 and the second 1001.
    /// </summary>
    int nextPage = 16, nextObject = 1000;

    public BakWriter(short version = 661)
    {
        file.Write(Encoding.ASCII.GetBytes("TAPE"), 0, 4);
        // MemoryStream fills the skipped bytes 4 to 8191 with zeros, so the boot page and every
        // later page start at a multiple of 8192.
        file.Position = PageSize;
        // The boot page is a whole 8 KB page with a 96-byte header; the version goes at byte 100,
        // past the header.
        byte[] boot = Header(13, 0, 0, 9, 0, 96);
        BitConverter.GetBytes(version).CopyTo(boot, 100);
        file.Write(boot, 0, PageSize);
    }

    // columns: "Name type"; a row holds a value for each column, null for NULL.
    public void Table(string name, string[] columns, params object[][] rows)
    {
        int id = nextObject++;
        // One rowset id per table, the object id plus 2^56; rscols and allocunits rows point at
        // it, and the rowsets row ties it back to the object id.
        long rowset = (1L << 56) + id;
        // Offsets count from the record start, so fixed data begins at 4, after the two status
        // bytes and the length field that Data writes; bits starts at 8 so that the first bit
        // column opens a new byte.
        int fixedAt = 4, vars = 0, bitAt = -1, bits = 8;
        string[] kinds = new string[columns.Length];
        int[] offsets = new int[columns.Length], bitOf = new int[columns.Length];
        for (int i = 0; i < columns.Length; i++)
        {
            string[] c = columns[i].Split(' ');
            kinds[i] = c[1];
            byte type = Types[c[1]];
            // With ArticleColumns, ArticleID takes bytes 4-7, Deleted and Active share byte 8 as
            // bits 0 and 1, and PriceSell takes 9-16. After DateUpdate, fixedAt is 45, giving 41
            // bytes of fixed data per row.
            int size = c[1] == "money" || c[1] == "datetime" ? 8 : c[1] == "decimal" ? 9 : c[1] == "int" ? 4 : 0;
            // nvarchar columns get offsets -1, -2, ... for their index among the variable columns;
            // the row loop turns -1 back into texts[0].
            if (c[1] == "nvarchar") offsets[i] = -++vars;
            else if (c[1] == "bit")
            {
                // Bit columns share a byte, eight at a time.
                if (bits == 8) { bitAt = fixedAt++; bits = 0; }
                offsets[i] = bitAt;
                bitOf[i] = bits++;
            }
            else { offsets[i] = fixedAt; fixedAt += size; }
            // Columns of zero size (nvarchar, bit) record their length as -1.
            colpars.Add(Record(Fixed(41, 0, id, 4, (short)0, 6, i + 1, 10, type, 15, (short)(size == 0 ? -1 : size), 17, (byte)18, 18, (byte)4), c[0]));
            rscols.Add(Record(Fixed(50, 0, rowset, 8, i + 1, 24, type, 40, (short)offsets[i], 44, (short)(i + 1), 48, (byte)bitOf[i]), null));
        }
        schobjs.Add(Record(Fixed(40, 0, id, 13, (byte)'U', 14, (byte)' '), name));
        rowsets.Add(Record(Fixed(35, 0, rowset, 9, id, 13, 0), null));
        allocunits.Add(Record(Fixed(17, 0, (long)id << 16, 8, (byte)1, 9, rowset), null));

        List<byte[]> records = new List<byte[]>();
        foreach (object[] row in rows)
        {
            // Every row gets the same fixed length, fixedAt - 4; a row must hold a value for each
            // column, and a shorter row throws IndexOutOfRangeException.
            byte[] fix = new byte[fixedAt - 4];
            byte[][] texts = new byte[vars][];
            bool[] nulls = new bool[columns.Length];
            for (int i = 0; i < columns.Length; i++)
            {
                object v = row[i];
                nulls[i] = v == null;
                // A null nvarchar becomes empty bytes but stays marked in nulls, so the variable
                // column keeps its place; a null fixed or bit column stays zero.
                if (kinds[i] == "nvarchar") texts[-offsets[i] - 1] = Encoding.Unicode.GetBytes((string)v ?? "");
                else if (v == null) continue;
                else if (kinds[i] == "bit") fix[offsets[i] - 4] |= (byte)((bool)v ? 1 << bitOf[i] : 0);
                else Value(kinds[i], v).CopyTo(fix, offsets[i] - 4);
            }
            records.Add(Data(fix, texts, nulls));
        }
        // Data pages are written now, before the catalog pages that Bytes adds; a table with no
        // rows gets catalog rows but no data page.
        Pages(id, 0, records);
    }

    public byte[] Bytes()
    {
        // Each catalog list goes out under its own object id and index id.
        Pages(34, 1, schobjs);
        Pages(41, 1, colpars);
        Pages(5, 0, rowsets);
        Pages(3, 0, rscols);
        Pages(7, 0, allocunits);
        return file.ToArray();
    }

    static byte[] Value(string kind, object v)
    {
        switch (kind)
        {
            case "int": return BitConverter.GetBytes(Convert.ToInt32(v));
            // money is the value times 10000 as a long, so 1.20m becomes 12000; the cast drops
            // digits past the fourth decimal, and v must be a boxed decimal.
            case "money": return BitConverter.GetBytes((long)((decimal)v * 10000));
            case "decimal":
                // A sign byte, then the value times 10^scale (scale 4).
                byte[] d = new byte[9];
                // 1 marks zero or positive and 0 negative, so -0.5m is stored as 0 followed by
                // 5000.
                d[0] = (byte)((decimal)v < 0 ? 0 : 1);
                BitConverter.GetBytes((long)(Math.Abs((decimal)v) * 10000)).CopyTo(d, 1);
                return d;
            default:
                // datetime: 1/300 s since midnight, then days since 1900.
                DateTime t = (DateTime)v;
                byte[] b = new byte[8];
                // 9:30 is 34,200,000 ms, stored as 10,260,000.
                BitConverter.GetBytes((int)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3)).CopyTo(b, 0);
                BitConverter.GetBytes((t.Date - Base1900).Days).CopyTo(b, 4);
                return b;
        }
    }

    // The fixed part of a catalog row: pairs of an offset and a value (long, int, short or byte).
    static byte[] Fixed(int size, params object[] values)
    {
        byte[] b = new byte[size];
        // Later pairs overwrite earlier ones where they overlap; each offset must be a boxed int,
        // and a value that is not long, short or byte must be a boxed int.
        for (int i = 0; i < values.Length; i += 2)
        {
            object v = values[i + 1];
            byte[] part = v is long ? BitConverter.GetBytes((long)v) : v is short ? BitConverter.GetBytes((short)v)
                : v is byte ? new[] { (byte)v } : BitConverter.GetBytes((int)v);
            part.CopyTo(b, (int)values[i]);
        }
        return b;
    }

    static byte[] Record(byte[] fix, string name)
    {
        // A catalog row carries its name as its only variable column, or no variable column; the
        // bitmap covers one column and marks nothing NULL.
        return Data(fix, name == null ? new byte[0][] : new[] { Encoding.Unicode.GetBytes(name) }, new bool[1]);
    }

    // A primary record with a NULL bitmap and variable-length columns.
    static byte[] Data(byte[] fix, byte[][] vars, bool[] nulls)
    {
        MemoryStream r = new MemoryStream();
        BinaryWriter w = new BinaryWriter(r);
        w.Write((byte)0x30);
        w.Write((byte)0);
        // The length field is the offset of the column count, which comes right after the fixed
        // data.
        w.Write((ushort)(4 + fix.Length));
        w.Write(fix);
        w.Write((ushort)nulls.Length);
        byte[] bitmap = new byte[(nulls.Length + 7) / 8];
        // Column i is NULL when bit i%8 of byte i/8 is set; 12 columns take 2 bytes.
        for (int i = 0; i < nulls.Length; i++) if (nulls[i]) bitmap[i / 8] |= (byte)(1 << (i % 8));
        w.Write(bitmap);
        w.Write((ushort)vars.Length);
        // Each variable column gets a 2-byte end offset from the record start, and the data
        // follows the whole offset array. With the count ending at byte 22 and columns of 4 and 6
        // bytes, end starts at 26 and the offsets are 30 and 36.
        int end = (int)r.Length + 2 * vars.Length;
        foreach (byte[] v in vars) w.Write((ushort)(end += v.Length));
        foreach (byte[] v in vars) w.Write(v);
        return r.ToArray();
    }

    // Data pages of an allocation unit (objId, indexId), as many as the records take.
    void Pages(int objId, short indexId, List<byte[]> records)
    {
        byte[] page = null;
        int at = 96, slots = 0;
        foreach (byte[] rec in records)
        {
            // A page is closed when the next record plus its new 2-byte slot would run into the
            // slot array at the page end.
            if (page != null && at + rec.Length + 2 * (slots + 1) > PageSize)
            {
                Flush(page, objId, indexId, slots, at);
                page = null;
            }
            if (page == null) { page = new byte[PageSize]; at = 96; slots = 0; }
            rec.CopyTo(page, at);
            // Slot n sits at PageSize - 2n, so the array grows down from the page end; each slot
            // holds its record's offset.
            BitConverter.GetBytes((ushort)at).CopyTo(page, PageSize - 2 * ++slots);
            at += rec.Length;
        }
        if (page != null) Flush(page, objId, indexId, slots, at);
    }

    void Flush(byte[] page, int objId, short indexId, int slots, int at)
    {
        // Only the 96-byte header is copied over the page; the records from byte 96 on stay as
        // written.
        Array.Copy(Header(1, indexId, objId, nextPage++, slots, at), page, 96);
        file.Write(page, 0, PageSize);
    }

    static byte[] Header(byte type, short indexId, int objId, int pageId, int slots, int freeAt)
    {
        byte[] h = new byte[PageSize];
        h[0] = 1;
        h[1] = type;
        BitConverter.GetBytes(indexId).CopyTo(h, 6);
        BitConverter.GetBytes((short)slots).CopyTo(h, 22);
        BitConverter.GetBytes(objId).CopyTo(h, 24);
        // Free space lies between the last record and the slot array: one 60-byte record gives
        // freeAt 156 and 8192 - 156 - 2 = 8034.
        BitConverter.GetBytes((short)(PageSize - freeAt - 2 * slots)).CopyTo(h, 28);
        BitConverter.GetBytes((short)freeAt).CopyTo(h, 30);
        BitConverter.GetBytes(pageId).CopyTo(h, 32);
        BitConverter.GetBytes((short)1).CopyTo(h, 36);
        return h;
    }
}
