/*
 * Tests the CSV library against temporary Shift-JIS files. Reading skips the header and trims
 * fields, writing joins fields with commas, and the checks are tested alone, chained by
 * columnOperation and run per column by csvOperation. Each test instance owns a fresh directory
 * that Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;
using Check = Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<string[], string>>;

public class CsvProcessorTests : IDisposable
{
    private static readonly Check null2Zero = FuncConvert.FromFunc<string, string[], string>(CsvProcessor.null2Zero<string[]>);

    private static readonly Check total = FuncConvert.FromFunc<string, string[], string>((value, record) => CsvProcessor.adder<string>(1, 2, value, record));

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory and the
    /// in.csv and out.csv names never collide.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("FsCsvLib").FullName;

    public void Dispose()
    {
        // true deletes recursively, which also removes the files the test wrote.
        Directory.Delete(this.dir, true);
    }

    // The tests register no encoding themselves: Shift-JIS is there only once CsvProcessor has registered it.
    private static Encoding ShiftJis()
    {
        // Forces CsvProcessor's static constructor, which registers the code-page provider, to run
        // before the encoding is requested.
        RuntimeHelpers.RunClassConstructor(typeof(CsvProcessor).TypeHandle);
        return Encoding.GetEncoding("shift_jis");
    }

    private string WriteInput(string text)
    {
        string path = Path.Combine(this.dir, "in.csv");
        File.WriteAllText(path, text, CsvProcessorTests.ShiftJis());
        return path;
    }

    [Fact]
    public void GetCsvDataFromFileSkipsTheHeaderAndTrimsSpacesThenQuotes()
    {
        // The header line is dropped, spaces are trimmed before quotes so ` "山田" ` yields 山田, and
        // the trailing comma after 鈴木 yields an empty field.
        var rows = CsvProcessor.getCsvDataFromFile(this.WriteInput("名前,数量\n \"山田\" ,\"3\"\n鈴木,\n"));
        var expected = new[] { new[] { "山田", "3" }, new[] { "鈴木", "" } };
        Assert.Equal(expected, rows.ToArray());
        // Enumerating a second time checks that the rows can be read again with the same result.
        Assert.Equal(expected, rows.ToArray());
    }

    [Fact]
    public void WriteCsvDataToFileJoinsFieldsWithCommasInShiftJis()
    {
        string path = Path.Combine(this.dir, "out.csv");
        CsvProcessor.writeCsvDataToFile(path, new[] { new[] { "山田", "3" }, new[] { "鈴木", "0" } });
        Assert.Equal(new[] { "山田,3", "鈴木,0" }, File.ReadAllLines(path, CsvProcessorTests.ShiftJis()));
    }

    [Fact]
    public void Null2ZeroTurnsOnlyABlankFieldToZero()
    {
        Assert.Equal("0", CsvProcessor.null2Zero<string[]>("", null));
        Assert.Equal("12", CsvProcessor.null2Zero<string[]>("12", null));
    }

    [Fact]
    public void AdderSumsTheTwoColumns()
    {
        Assert.Equal("7", CsvProcessor.adder<string>(1, 2, "", new[] { "山田", "3", "4", "" }));
    }

    [Theory]
    [InlineData("x", "4", "x")]
    [InlineData("3", "四", "四")]
    public void AdderFailsNamingTheValueThatIsNotAnInteger(string first, string second, string bad)
    {
        // The message names the first value that fails: "x" before a valid 4, or 四 after a valid
        // 3.
        var ex = Assert.Throws<Exception>(() => CsvProcessor.adder<string>(1, 2, "", new[] { "山田", first, second, "" }));
        Assert.Equal("数値に変換できない値があります(" + bad + ")", ex.Message);
    }

    [Fact]
    public void ColumnOperationRunsTheChecksInOrderOnTheResultSoFar()
    {
        Check mark = FuncConvert.FromFunc<string, string[], string>((value, record) => value + record[0]);
        string[] record = new[] { "!" };
        // null2Zero turns "" into "0", then mark appends record[0] to give "0!". In the reverse
        // order, mark yields "!", which isn't blank, so null2Zero leaves it alone.
        Assert.Equal("0!", CsvProcessor.columnOperation<string, string[]>("", record, ListModule.OfArray<Check>(new[] { null2Zero, mark })));
        Assert.Equal("!", CsvProcessor.columnOperation<string, string[]>("", record, ListModule.OfArray<Check>(new[] { mark, null2Zero })));
    }

    [Fact]
    public void CsvOperationChecksEachColumnInPlaceAndKeepsOneColumnPerCheckerList()
    {
        string inFile = this.WriteInput("名前,数量A,数量B,合計,備考\n山田,3,4,,メモ\n鈴木,,5,,\n");
        string outFile = Path.Combine(this.dir, "out.csv");
        var checkers = ListModule.OfArray<FSharpList<Check>>(new[]
        {
            ListModule.Empty<Check>(),
            ListModule.OfArray<Check>(new[] { null2Zero }),
            ListModule.OfArray<Check>(new[] { null2Zero }),
            ListModule.OfArray<Check>(new[] { total })
        });
        CsvProcessor.csvOperation(inFile, outFile, checkers);
        // Four checker lists keep four of the five columns, so 備考 is dropped and no header is
        // written. 鈴木's blank becomes 0 before total sums 0+5.
        Assert.Equal(new[] { "山田,3,4,7", "鈴木,0,5,5" }, File.ReadAllLines(outFile, CsvProcessorTests.ShiftJis()));
    }
}
