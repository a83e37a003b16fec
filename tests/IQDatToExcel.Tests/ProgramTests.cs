/*
 * Tests the command-line converter end to end by starting its built assembly through the dotnet
 * host with slash-prefixed source and destination arguments, then checking the exit code, standard
 * output and standard error. Each test writes tab-separated text into a temporary folder and reads
 * the resulting workbook with the Open XML SDK to check the sheet name, the row count and each
 * cell's type and text. xUnit makes a new instance per test, so each test gets its own folder,
 * which Dispose deletes recursively.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace IQDatToExcel.Tests
{
    /// <summary>
    /// Runs the built program as a separate process, with arguments, the way users start it.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("iqdattoexcel").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        private static (int ExitCode, string Output, string Error) Run(params string[] args)
        {
            // DOTNET_HOST_PATH, when set, names the host to run the program with; otherwise
            // "dotnet" is found on the PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The program's dll must sit beside the test assembly. ArgumentList passes each entry
            // as one argument, so paths with spaces survive.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "iqdattoexcel.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);

            using var process = Process.Start(start);
            // Standard error is read asynchronously while standard output is drained
            // synchronously, so a full pipe cannot stall the child while the test waits on the
            // other pipe.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Reading error.Result after the exit waits for the asynchronous read to finish.
            return (process.ExitCode, output, error.Result);
        }

        private string WriteSource(string name, string text)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ConvertsEachLineToARowOfNumberAndTextCells()
        {
            // The header row becomes all text. "1,5" must come back as the number 1.5. The
            // trailing tab after it adds an empty third cell. The blank line yields a row with one
            // empty text cell. The final newline adds no row, which gives four rows in total.
            var source = WriteSource("run1.iqdat", "subject\tvalue\tratio\tname\n1\t42\t3.5\talpha\n2\t1,5\t\n\n");
            var destination = Path.Combine(folder, "out.xlsx");

            var result = Run("/s:" + source, "/x:" + destination);

            Assert.Equal(0, result.ExitCode);
            Assert.Equal("", result.Error);
            using var document = SpreadsheetDocument.Open(destination, false);
            var sheet = Assert.Single(document.WorkbookPart.Workbook.Sheets.Elements<Sheet>());
            Assert.Equal("Inquisit Data", sheet.Name.Value);
            var rows = ((WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id)).Worksheet
                .Descendants<Row>()
                .Select(row => row.Elements<Cell>().Select(cell => (cell.DataType.Value, cell.CellValue.Text)).ToArray())
                .ToArray();
            Assert.Equal(4, rows.Length);
            Assert.Equal(new[] { (CellValues.String, "subject"), (CellValues.String, "value"), (CellValues.String, "ratio"), (CellValues.String, "name") }, rows[0]);
            Assert.Equal(new[] { (CellValues.Number, "1"), (CellValues.Number, "42"), (CellValues.Number, "3.5"), (CellValues.String, "alpha") }, rows[1]);
            Assert.Equal(new[] { (CellValues.Number, "2"), (CellValues.Number, "1.5"), (CellValues.String, "") }, rows[2]);
            Assert.Equal(new[] { (CellValues.String, "") }, rows[3]);
        }

        [Fact]
        public void DestinationGetsTheSourceNameAndTheXlsxExtensionAndReplacesAnOldFile()
        {
            var source = WriteSource("run2.dat", "1\n");
            var stale = Path.Combine(folder, "named.xlsx");
            File.WriteAllText(stale, "not a workbook");

            // A destination ending in a separator takes the source's base name, giving run2.xlsx.
            // A destination without an extension gets .xlsx appended and overwrites the
            // non-workbook named.xlsx, so the file then opens as a workbook.
            Assert.Equal(0, Run("/s:" + source, "/x:" + folder + Path.DirectorySeparatorChar).ExitCode);
            Assert.Equal(0, Run("/s:" + source, "/x:" + Path.Combine(folder, "named")).ExitCode);

            foreach (var workbook in new[] { "run2.xlsx", "named.xlsx" }) {
                using var document = SpreadsheetDocument.Open(Path.Combine(folder, workbook), false);
                Assert.Equal("Inquisit Data", document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Single().Name.Value);
            }
        }

        [Fact]
        public void HelpPrintsTheUsageAndExitsWithOne()
        {
            var result = Run("/?");

            // Help exits with 1, like a failure, but writes the usage to standard output only.
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Usage: iqdattoexcel /s:<iqdat source file> /x:<xlsx destination file>", result.Output);
            Assert.Equal("", result.Error);
        }

        [Fact]
        public void EachBadOrMissingArgumentIsReportedOnStandardErrorWithExitOne()
        {
            var source = WriteSource("run3.iqdat", "1\n");
            var destination = Path.Combine(folder, "out.xlsx");
            // Each case pairs arguments with the exact start of the expected error text. The lone
            // "a" is accepted as any message prefixed with "EXCEPTION: ".
            var cases = new[]
            {
                (new[] { "/x:" + destination }, "FAIL: No source path was specified."),
                (new[] { "/s:" + source }, "FAIL: No destination path was specified."),
                (new[] { "/s:data.txt", "/x:" + destination }, "FAIL: Source file data.txt must be a .dat or .iqdat file."),
                (new[] { "/s:missing.iqdat", "/x:" + destination }, "FAIL: Source file missing.iqdat does not exist."),
                (new[] { "/s:" + source, "/x:out.csv" }, "FAIL: Destinatio path out.csv has invalid extension .csv."),
                (new[] { "a" }, "EXCEPTION: "),
            };

            foreach (var (args, message) in cases) {
                var result = Run(args);

                Assert.Equal(1, result.ExitCode);
                Assert.StartsWith(message, result.Error);
                // Failures must leave standard output empty.
                Assert.Equal("", result.Output);
            }
        }
    }
}
