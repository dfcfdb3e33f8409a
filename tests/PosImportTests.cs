/*
 * Builds backups with BakWriter, runs PosImport.exe in tremol mode on them and reads back the JSON
 * it writes. One test checks the mapping of each table in detail. Two tests check that a file that
 * is no backup, and a backup without an Articles table, fail with exit code 1 and an error in the
 * JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

// PosImport.exe run on backups made by BakWriter.
public class PosImportTests
{
    /// <summary>
    /// The JSON file is read even when the import fails, so PosImport.exe must write out.json with
    /// an error key on failure too.
    /// </summary>
    static Tuple<int, Dictionary<string, object>> Import(byte[] backup)
    {
        string temp = Run.Temp();
        string bak = Path.Combine(temp, "TremolPos.bak"), json = Path.Combine(temp, "out.json");
        File.WriteAllBytes(bak, backup);
        var r = Run.Program("PosImport.exe", Run.Data(temp), "tremol", bak, json);
        return Tuple.Create(r.Item1, new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(json)));
    }

    /// <summary>
    /// JavaScriptSerializer returns JSON arrays as ArrayList and JSON objects as
    /// Dictionary&lt;string, object&gt;.
    /// </summary>
    static Dictionary<string, object> At(object list, int i)
    {
        return (Dictionary<string, object>)((ArrayList)list)[i];
    }

    /// <summary>
    /// Columns in the order Table lays them out; Deleted and Active share one bit byte.
    /// </summary>
    static readonly string[] ArticleColumns =
    {
        "ArticleID int", "Name nvarchar", "Deleted bit", "Active bit", "Barcode nvarchar", "PriceSell money",
        "FiscalGroupID int", "MeasureID int", "NameFP nvarchar", "PriceBuy money", "Code int", "DateUpdate datetime"
    };

    [Fact]
    public void TremolBackupBecomesJson()
    {
        BakWriter bak = new BakWriter();
        bak.Table("Articles", ArticleColumns,
            new object[] { 3, "Хляб", false, true, "3800000000042", 1.20m, 1, 1, null, null, 3, new DateTime(2024, 3, 5, 9, 30, 0) },
            new object[] { 2, "Стар", true, false, "3800000000035", 9m, 1, 1, null, null, 2, null },
            new object[] { 1, "Сирене", false, true, "3800000000011", 12.50m, 2, 2, "СИРЕНЕ БДС", 9.80m, 1, new DateTime(2024, 2, 1) });
        bak.Table("FiscalGroups", new[] { "FiscalGroupID int", "Percent decimal", "Letter nvarchar", "LanguageID nvarchar" },
            new object[] { 1, 0.20m, "А", "BG" }, new object[] { 2, 0.20m, "B", "EN" },
            new object[] { 2, 0.09m, "Г", "BG" }, new object[] { 2, 0.5m, "D", "DE" });
        bak.Table("Measures", new[] { "MeasureID int", "MeasureText nvarchar", "UseScales bit" },
            new object[] { 1, "бр.", false }, new object[] { 2, "кг", true });
        bak.Table("Barcodes", new[] { "ArticleID int", "Barcode nvarchar", "Deleted bit" },
            new object[] { 1, "3800000000011", false }, new object[] { 1, "3800000000028", false }, new object[] { 1, "3800000000099", true });
        bak.Table("SupplyDetails", new[] { "ArticleID int", "QuantityInStock decimal", "Deleted bit", "Void bit" },
            new object[] { 1, 5.5m, false, false }, new object[] { 1, 100m, false, true }, new object[] { 1, 2.25m, false, false });
        bak.Table("Sales", new[] { "SaleID int", "Date datetime", "Total money", "Deleted bit", "Type nvarchar" },
            new object[] { 1, new DateTime(2024, 3, 1, 10, 0, 0), 10.00m, false, "F" },
            new object[] { 2, new DateTime(2024, 3, 2, 18, 45, 0), 5.50m, false, "S" },
            new object[] { 3, new DateTime(2024, 2, 15), 2.00m, false, "R" },
            new object[] { 4, new DateTime(2024, 1, 1), 99m, true, "F" });
        bak.Table("SaleDetails", new[] { "SaleID int", "ArticleID int", "Quantity decimal", "Deleted bit" },
            new object[] { 1, 3, 1m, false }, new object[] { 1, 1, 2m, false }, new object[] { 2, 1, 0.5m, false },
            new object[] { 3, 3, 4m, false }, new object[] { 4, 3, 7m, false });
        bak.Table("Firms", new[] { "Name nvarchar", "Bulstat nvarchar", "EUVAT nvarchar", "Deleted bit" },
            new object[] { "Фирма ООД", "123456789", "BG123456789", false }, new object[] { "Без ЕИК", null, null, false });

        var r = Import(bak.Bytes());
        Assert.Equal(0, r.Item1);
        var data = r.Item2;
        // Article 2 is deleted and left out; the others come out as 1 then 3, though they were
        // written 3, 2, 1.
        Assert.Equal(new[] { 1, 3 }, ((ArrayList)data["articles"]).Cast<Dictionary<string, object>>().Select(a => (int)a["id"]));
        var cheese = At(data["articles"], 0);
        Assert.Equal("Сирене", cheese["name"]);
        Assert.Equal("СИРЕНЕ БДС", cheese["nameFP"]);
        // The article's own barcode also appears in Barcodes and is expected once; the deleted
        // 3800000000099 is dropped.
        Assert.Equal(new object[] { "3800000000011", "3800000000028" }, ((ArrayList)cheese["barcodes"]).ToArray());
        Assert.Equal(12.50m, Convert.ToDecimal(cheese["priceSell"]));
        Assert.Equal(9.80m, Convert.ToDecimal(cheese["priceBuy"]));
        // FiscalGroupID 2 has rows for EN, BG and DE; the BG row is the one expected, with 0.09
        // given as 9.
        Assert.Equal(9m, Convert.ToDecimal(cheese["vatPercent"]));
        Assert.Equal("Г", cheese["vatLetter"]);
        Assert.Equal("кг", cheese["measure"]);
        Assert.Equal(true, cheese["scales"]);
        // 5.5 + 2.25; the void row of 100 is not counted.
        Assert.Equal(7.75m, Convert.ToDecimal(cheese["stock"]));
        var bread = At(data["articles"], 1);
        // Bread's null NameFP is expected as an empty string, its stock as null since it has no
        // SupplyDetails rows, and group 1's 0.20 as 20.
        Assert.Equal(new object[] { "Хляб", "", 20m, "А", "бр.", true, null }, new[] { bread["name"], bread["nameFP"], Convert.ToDecimal(bread["vatPercent"]), bread["vatLetter"], bread["measure"], bread["active"], bread["stock"] });

        var sales = (Dictionary<string, object>)data["sales"];
        // Sale 4 is deleted; the other three give count 3, dates from 2024-02-15 to 2024-03-02 and
        // a total of 10 + 5.50 + 2 = 17.50.
        Assert.Equal(new object[] { 3, "2024-02-15", "2024-03-02", 17.50m }, new[] { sales["count"], sales["first"], sales["last"], Convert.ToDecimal(sales["total"]) });
        var history = (Dictionary<string, object>)data["history"];
        // Sale 3, of Type R, counts in the sales totals, but its day and its line are not expected
        // in the history.
        Assert.Equal(new object[] { "2024-03-01", "2024-03-02" }, ((ArrayList)history["days"]).ToArray());
        // Each line is article id, day and quantity, expected in order of day, then article id.
        Assert.Equal(new[] { "1 2024-03-01 2", "3 2024-03-01 1", "1 2024-03-02 0.5" },
            ((ArrayList)history["lines"]).Cast<ArrayList>().Select(l => l[0] + " " + l[1] + " " + Convert.ToDecimal(l[2]).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)));
        var firms = (ArrayList)data["firms"];
        // The firm with no Bulstat is not expected.
        Assert.Single(firms);
        Assert.Equal(new object[] { "Фирма ООД", "123456789", "BG123456789" }, new[] { At(firms, 0)["name"], At(firms, 0)["eik"], At(firms, 0)["vat"] });
        // This is article 3's DateUpdate, later than any sale date.
        Assert.Equal("2024-03-05", data["newest"]);
    }

    [Fact]
    public void AFileThatIsNoBackupIsAnError()
    {
        // No leading tag, then enough zero bytes to span more than two pages.
        var r = Import(System.Text.Encoding.ASCII.GetBytes("NOT A BACKUP").Concat(new byte[20000]).ToArray());
        Assert.Equal(1, r.Item1);
        Assert.Contains(".bak", (string)r.Item2["error"]);
    }

    [Fact]
    public void ABackupWithoutArticlesIsNotTremol()
    {
        BakWriter bak = new BakWriter();
        bak.Table("Measures", new[] { "MeasureID int", "MeasureText nvarchar", "UseScales bit" }, new object[] { 1, "бр.", false });
        var r = Import(bak.Bytes());
        Assert.Equal(1, r.Item1);
        // The Bulgarian message the import is expected to give for a backup without Articles.
        Assert.Contains("не е базата на Tremol POS", (string)r.Item2["error"]);
    }
}
