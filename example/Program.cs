/*
 * Turns the command-line tool's input CSV into an output CSV. It builds one list of checks per
 * output column and passes both file paths from the arguments to csvOperation, which runs each
 * column's checks in order.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static class Program
{
    // Usage: dotnet run --project example -- <in.csv> <out.csv>
    // Columns: a name, two whole numbers (blank means 0), and their total.
    public static void Main(string[] args)
    {
        var zero = FuncConvert.FromFunc<string, string[], string>(CsvProcessor.null2Zero<string[]>);
        var total = FuncConvert.FromFunc<string, string[], string>((value, record) => CsvProcessor.adder<string>(1, 2, value, record));
        // Column 0 passes through unchecked, and blanks in columns 1 and 2 become 0 before column
        // 3 sums them; for example, 鈴木,,5 gives 鈴木,0,5,5.
        var checkers = ListModule.OfArray<FSharpList<FSharpFunc<string, FSharpFunc<string[], string>>>>(new[]
        {
            ListModule.Empty<FSharpFunc<string, FSharpFunc<string[], string>>>(),
            ListModule.OfArray<FSharpFunc<string, FSharpFunc<string[], string>>>(new[] { zero }),
            ListModule.OfArray<FSharpFunc<string, FSharpFunc<string[], string>>>(new[] { zero }),
            ListModule.OfArray<FSharpFunc<string, FSharpFunc<string[], string>>>(new[] { total })
        });
        CsvProcessor.csvOperation(args[0], args[1], checkers);
    }
}
