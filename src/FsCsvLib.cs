/*
 * Reads a CSV text file as Shift_JIS, lazily and one record at a time, and writes the processed
 * records out again. CsvLineSequence skips the first line, splits each later line on commas and
 * trims every field with FieldTrimmer. csvOperation maps each record through RecordMapper: column
 * i gets the i-th list of check functions, and ColumnMapper runs them through columnOperation.
 * Results are stored back into the record, so checks on later columns see the values already
 * produced for earlier ones. null2Zero and adder are ready-made checks, and RecordToLine joins a
 * record back into one comma-separated line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class CsvProcessor
{
    [Serializable]
    internal class FieldTrimmer : FSharpFunc<string, string>
    {
        internal FieldTrimmer()
        {
        }

        /// <summary>
        /// Spaces are trimmed before quotes, so ` "a b" ` becomes `"a b"` and then `a b`, while
        /// spaces inside the quotes stay.
        /// </summary>
        public override string Invoke(string v)
        {
            return v.Trim(new[]
            {
                ' '
            }).Trim(new[]
            {
                '"'
            });
        }
    }

    [Serializable, CompilationMapping(SourceConstructFlags.Closure), StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto), SpecialName]
    internal sealed class CsvLineSequence : GeneratedSequenceBase<string[]>
    {
        public string filename;

        public StreamReader sr;

        public string oneLine;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int pc;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public string[] current;

        public CsvLineSequence(string filename, StreamReader sr, string oneLine, int pc, string[] current)
        {
            this.filename = filename;
            this.sr = sr;
            this.oneLine = oneLine;
            this.pc = pc;
            this.current = current;
        }

        /// <summary>
        /// pc is the state: 0 means not started, 2 means a record was just yielded, and 3 means
        /// finished. Returning 1 means LastGenerated holds a new record, and 0 means the sequence
        /// has ended.
        /// </summary>
        public override int GenerateNext(ref IEnumerable<string[]> next)
        {
            bool reading = true;
            switch (this.pc)
            {
            // If the method is entered while still in state 1, no line is read and the sequence
            // goes straight to its cleanup.
            case 1:
                reading = false;
                break;
            case 2:
                this.oneLine = null;
                break;
            case 3:
                this.current = null;
                return 0;
            default:
                // The first line is read and discarded, so a header row never reaches the
                // checkers.
                this.sr = new StreamReader(this.filename, Encoding.GetEncoding("shift_jis"));
                this.pc = 1;
                this.sr.ReadLine();
                break;
            }
            if (reading && !this.sr.EndOfStream)
            {
                this.oneLine = this.sr.ReadLine();
                this.pc = 2;
                // A line "a, \"b\" ,c" yields ["a","b","c"]. Commas inside quotes are not treated
                // specially, so a quoted field containing a comma splits into two fields.
                this.current = ArrayModule.Map<string, string>(new CsvProcessor.FieldTrimmer(), this.oneLine.Split(new[]
                {
                    ','
                }));
                return 1;
            }
            // End of stream: the reader is disposed here, so a fully enumerated sequence needs no
            // Close to release the file.
            this.pc = 3;
            LanguagePrimitives.IntrinsicFunctions.Dispose<StreamReader>(this.sr);
            this.sr = null;
            this.current = null;
            return 0;
        }

        /// <summary>
        /// pc is set to 3 before Dispose, so the loop makes one pass even if Dispose throws. The
        /// caught exception, unwrapped if it came from non-CLS code, is rethrown afterwards.
        /// </summary>
        public override void Close()
        {
            Exception ex = null;
            while (this.pc != 3)
            {
                try
                {
                    // In state 0 no reader was opened yet, so there is nothing to dispose.
                    if (this.pc != 0)
                    {
                        this.pc = 3;
                        LanguagePrimitives.IntrinsicFunctions.Dispose<StreamReader>(this.sr);
                    }
                    this.pc = 3;
                    this.current = null;
                }
                catch (Exception ex2)
                {
                    object obj = ex2;
                    if (obj is RuntimeWrappedException)
                    {
                        obj = ((RuntimeWrappedException)obj).WrappedException;
                    }
                    ex = (Exception)obj;
                }
            }
            if (ex == null)
            {
                return;
            }
            throw ex;
        }

        public override bool CheckClose
        {
            get
            {
                // Close has work to do only in states 1 and 2, while a reader is open.
                switch (this.pc)
                {
                case 0:
                case 3:
                    return false;
                default:
                    return true;
                }
            }
        }

        public override string[] LastGenerated
        {
            [DebuggerNonUserCode]
            get
            {
                return this.current;
            }
        }

        [DebuggerNonUserCode]
        public override IEnumerator<string[]> GetFreshEnumerator()
        {
            // Each enumeration starts from state 0 with only the filename, so enumerating twice
            // opens and reads the file twice.
            return new CsvProcessor.CsvLineSequence(this.filename, null, null, 0, null);
        }
    }

    [Serializable]
    internal class LineWriter : FSharpFunc<string, Unit>
    {
        public StreamWriter outStream;

        internal LineWriter(StreamWriter outStream)
        {
            this.outStream = outStream;
        }

        public override Unit Invoke(string s)
        {
            this.outStream.WriteLine(s);
            return null;
        }
    }

    [Serializable]
    internal class CommaJoiner : OptimizedClosures.FSharpFunc<string, string, string>
    {
        internal CommaJoiner()
        {
        }

        public override string Invoke(string s, string v)
        {
            // Used with Reduce, ["a","","c"] becomes "a,,c". Reduce throws on an empty array, so a
            // record with no fields cannot be joined.
            return s + ("," + v);
        }
    }

    [Serializable]
    internal class FieldToText : FSharpFunc<string, string>
    {
        internal FieldToText()
        {
        }

        public override string Invoke(string x)
        {
            // A null field is written as an empty string, so it still keeps its place between
            // commas.
            if (x == null)
            {
                return "";
            }
            return x;
        }
    }

    [Serializable]
    internal class RecordToLine : FSharpFunc<string[], string>
    {
        internal RecordToLine()
        {
        }

        public override string Invoke(string[] record)
        {
            CsvProcessor.CommaJoiner reduction = new CsvProcessor.CommaJoiner();
            FSharpFunc<string, string> toText = new CsvProcessor.FieldToText();
            return ArrayModule.Reduce<string>(reduction, ArrayModule.Map<string, string>(toText, record));
        }
    }

    [Serializable]
    internal partial class ColumnFolder<a, b> : OptimizedClosures.FSharpFunc<a, FSharpFunc<a, FSharpFunc<b, a>>, a>
    {
        public b ar;

        internal ColumnFolder(b ar)
        {
            this.ar = ar;
        }
    }

    [Serializable]
    internal class ColumnMapper : OptimizedClosures.FSharpFunc<int, FSharpList<FSharpFunc<string, FSharpFunc<string[], string>>>, string>
    {
        public string[] record;

        internal ColumnMapper(string[] record)
        {
            this.record = record;
        }

        public override string Invoke(int idx, FSharpList<FSharpFunc<string, FSharpFunc<string[], string>>> colchks)
        {
            // The result is written back into the shared record array before the next column is
            // handled.
            string value = CsvProcessor.columnOperation<string, string[]>(this.record[idx], this.record, colchks);
            this.record[idx] = value;
            return value;
        }
    }

    [Serializable]
    internal class RecordMapper : FSharpFunc<string[], string[]>
    {
        public FSharpList<FSharpList<FSharpFunc<string, FSharpFunc<string[], string>>>> checkers;

        internal RecordMapper(FSharpList<FSharpList<FSharpFunc<string, FSharpFunc<string[], string>>>> checkers)
        {
            this.checkers = checkers;
        }

        public override string[] Invoke(string[] record)
        {
            // MapIndexed runs over the checker lists, not over the record. The output therefore
            // has one field per checker list: extra record fields are dropped, and too few fields
            // cause an index error.
            return ListModule.ToArray<string>(ListModule.MapIndexed<FSharpList<FSharpFunc<string, FSharpFunc<string[], string>>>, string>(new CsvProcessor.ColumnMapper(record), checkers));
        }
    }

    public static IEnumerable<string[]> getCsvDataFromFile(string filename)
    {
        return new CsvProcessor.CsvLineSequence(filename, null, null, 0, null);
    }

    public static string null2Zero<a>(string value, a record)
    {
        // Only the empty string becomes "0". A null value is not equal to "" and passes through
        // unchanged.
        if (!string.Equals(value, ""))
        {
            return value;
        }
        return "0";
    }

    /// <summary>
    /// value is ignored; the result depends only on fields i1 and i2 of ar. For example, ar[i1]="3"
    /// and ar[i2]="4" give "7".
    /// </summary>
    public static string adder<a>(int i1, int i2, a value, string[] ar)
    {
        int firstValue = 0;
        bool firstParsed = int.TryParse(ar[i1], out firstValue);
        int secondValue = 0;
        bool secondParsed = int.TryParse(ar[i2], out secondValue);
        if (firstParsed)
        {
            if (secondParsed)
            {
                int sum = firstValue + secondValue;
                return sum.ToString(null, CultureInfo.InvariantCulture);
            }
            // The parse of field i1 is checked first, so when both fields are non-numeric the
            // failure message reports ar[i1].
            return ExtraTopLevelOperators.PrintFormatToStringThenFail<FSharpFunc<string, string>, string>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("数値に変換できない値があります(%s)")).Invoke(ar[i2]);
        }
        return ExtraTopLevelOperators.PrintFormatToStringThenFail<FSharpFunc<string, string>, string>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("数値に変換できない値があります(%s)")).Invoke(ar[i1]);
    }

    public static a columnOperation<a, b>(a value, b ar, FSharpList<FSharpFunc<a, FSharpFunc<b, a>>> checks)
    {
        // The fold starts from the column's own value, and the checks are applied in list order.
        // The folder carries the whole record so that each check can read other columns.
        return ListModule.Fold<FSharpFunc<a, FSharpFunc<b, a>>, a>(new CsvProcessor.ColumnFolder<a, b>(ar), value, checks);
    }

    public static void csvOperation(string inFile, string outFile, FSharpList<FSharpList<FSharpFunc<string, FSharpFunc<string[], string>>>> checkers)
    {
        // Nothing is read here. The mapped sequence is lazy, so the file is read only while
        // writeCsvDataToFile enumerates it.
        CsvProcessor.writeCsvDataToFile(outFile, SeqModule.Map<string[], string[]>(new CsvProcessor.RecordMapper(checkers), CsvProcessor.getCsvDataFromFile(inFile)));
    }
}
