/*
 * Sets up Shift-JIS, applies one check to a field during a fold, and writes records out as
 * Shift-JIS lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static partial class CsvProcessor
{
    static CsvProcessor()
    {
        // Registers the code-page encodings so GetEncoding("shift_jis") succeeds. This runs before
        // any CsvProcessor member is used.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    internal partial class ColumnFolder<a, b>
    {
        public override a Invoke(a value, FSharpFunc<a, FSharpFunc<b, a>> check)
        {
            // Hands the running value and the record held in ar to the check, so folding a checker
            // list passes each result into the next check.
            return FSharpFunc<a, b>.InvokeFast<a>(check, value, this.ar);
        }
    }

    public static void writeCsvDataToFile(string filename, IEnumerable<string[]> data)
    {
        // false overwrites an existing file instead of appending to it.
        StreamWriter outStream = new StreamWriter(filename, false, Encoding.GetEncoding("shift_jis"));
        try
        {
            SeqModule.Iterate<string>(new CsvProcessor.LineWriter(outStream), SeqModule.Map<string[], string>(new CsvProcessor.RecordToLine(), data));
        }
        finally
        {
            LanguagePrimitives.IntrinsicFunctions.Dispose<StreamWriter>(outStream);
        }
    }
}
