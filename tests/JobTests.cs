/*
 * Tests run PMNPOIExcel end to end and check only the files it leaves behind. Each test gets the
 * dir folder, filled by the constructor and removed by Dispose. A test first writes its inputs
 * there: DataInfo.xml, MultiDataInfo.xml or a source workbook made with NPOI. It then calls Run,
 * and after that reads RunMode.ini's keys, the workbook through Open, or outTable.xml. Save and
 * Open go through NPOI, so the same checks cover .xls and .xlsx.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace NPOI.Tests
{
    /// <summary>
    /// Each test runs the built program as its callers do: a copy of the build output in a
    /// temporary folder, RunMode.ini and the XML written there, the executable started under Mono
    /// with MONO_IOMAP=all, then RunMode.ini and what the job wrote read back.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// One title row and one heading row come before the data, so data rows start at index 2.
        /// The second Col has no Width, which exercises the default column width.
        /// </summary>
        const string Head = "<Head Title=\"Report\" TitleHeight=\"30\" HeadHeight=\"20\" Sheet=\"Data\">" +
                            "<Col Name=\"Name\" Width=\"15\"/><Col Name=\"Value\"/></Head>";
        // A 1x1 PNG image.
        const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own Guid-named
        /// folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pmnpoiexcel-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            // Single throws unless exactly one ProgramFolder metadata entry is present, so a
            // missing build path fails every test in the constructor.
            string build = typeof(JobTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "ProgramFolder").Value;
            Directory.CreateDirectory(dir);
            // The program's own files alone: RunMode.ini and XML left in the build folder stay there.
            foreach (string file in Directory.GetFiles(build).Where(f => Path.GetExtension(f) != ".ini" && Path.GetExtension(f) != ".xml"))
                File.Copy(file, At(Path.GetFileName(file)));
        }

        /// <summary>
        /// The recursive delete also removes the copied program and everything the job wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        string At(string name) => Path.Combine(dir, name);

        /// <summary>
        /// Path is absolute inside dir, so the workbook lands in the test folder whatever the
        /// working directory is.
        /// </summary>
        void WriteDataInfo(string book, string rows) =>
            File.WriteAllText(At("DataInfo.xml"),
                $"<ExcelInfo Path=\"{At(book)}\" ProjectName=\"Demo\">{Head}<Data FontHeight=\"11\">{rows}</Data></ExcelInfo>");

        /// <summary>
        /// The two sheets have two and one columns, so their print areas differ in width. Neither
        /// Head sets Width or Height, so the defaults apply.
        /// </summary>
        void WriteMultiDataInfo() =>
            File.WriteAllText(At("MultiDataInfo.xml"), $"<ExcelInfo Path=\"{At("multi.xls")}\">" +
                "<Sheet Title=\"One\"><Head><Col Name=\"A\"/><Col Name=\"B\"/></Head><Data><R><C>1</C><C>2</C></R></Data></Sheet>" +
                "<Sheet Title=\"Two\"><Head><Col Name=\"C\"/></Head><Data><R><C>3</C></R></Data></Sheet></ExcelInfo>");

        /// <summary>Writes RunMode.ini's [Log] section, starts the program and returns the keys it then holds.</summary>
        Dictionary<string, string> Run(params string[] keys)
        {
            // Each key becomes its own CRLF-terminated line under [Log]. This replaces any
            // RunMode.ini from an earlier Run in the same test.
            File.WriteAllText(At("RunMode.ini"), "[Log]\r\n" + string.Concat(keys.Select(k => k + "\r\n")));
            // The working directory is the temporary root, not dir.
            var start = new ProcessStartInfo("mono", At("PMNPOIExcel.exe")) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            // MONO_IOMAP=all makes Mono ignore differences in file-name case and path separators.
            start.Environment["MONO_IOMAP"] = "all";
            using (Process program = Process.Start(start))
            {
                // A hang longer than 120000 ms, two minutes, fails the test. A failed job must
                // still exit with 0; the failure shows only as RunMode=1.
                Assert.True(program.WaitForExit(120000));
                Assert.Equal(0, program.ExitCode);
            }
            var values = new Dictionary<string, string>();
            // Each line is split at its first '=', so a value may contain '='. Section headers
            // such as [Log] have no '=' and are skipped. TryAdd keeps the first of any duplicated
            // keys.
            foreach (string line in File.ReadAllLines(At("RunMode.ini")).Where(l => l.Contains('=')))
                values.TryAdd(line.Substring(0, line.IndexOf('=')), line.Substring(line.IndexOf('=') + 1));
            return values;
        }

        /// <summary>
        /// WorkbookFactory picks HSSF or XSSF from the file content, not from the extension.
        /// </summary>
        static IWorkbook Open(string path)
        {
            using (FileStream file = File.OpenRead(path))
                return WorkbookFactory.Create(file);
        }

        static void Save(IWorkbook book, string path)
        {
            using (FileStream file = File.Create(path))
                book.Write(file);
        }

        /// <summary>
        /// Only cells that exist are listed. A missing row makes GetRow return null and the test
        /// throw.
        /// </summary>
        static string[] Cells(ISheet sheet, int row) => sheet.GetRow(row).Cells.Select(c => c.ToString()).ToArray();

        [Fact]
        public void ExportWritesANewWorkbookFromDataInfo()
        {
            WriteDataInfo("out.xls", "<R Height=\"18\"><C>a</C><C>1</C></R><R><C>b</C><C>2</C></R>");
            Assert.Equal("0", Run("Import=0")["RunMode"]);

            IWorkbook book = Open(At("out.xls"));
            // The exported workbook ends with Sheet1 to Sheet3 after the Data sheet.
            Assert.Equal(new[] { "Data", "Sheet1", "Sheet2", "Sheet3" }, Enumerable.Range(0, book.NumberOfSheets).Select(book.GetSheetName));
            ISheet sheet = book.GetSheetAt(0);
            Assert.Equal("A1:B1", sheet.GetMergedRegion(0).FormatAsString());
            Assert.Equal(new[] { "Report" }, Cells(sheet, 0));
            Assert.Equal(new[] { "Name", "Value" }, Cells(sheet, 1));
            Assert.Equal(new[] { "a", "1" }, Cells(sheet, 2));
            Assert.Equal(new[] { "b", "2" }, Cells(sheet, 3));
            // The print area spans rows 2 to 4: the heading row and both data rows, without the
            // title row.
            Assert.Equal("Data!$A$2:$B$4", book.GetPrintArea(0));
            // A row without Height is 20 points high and a column without Width 20 characters wide.
            Assert.Equal(18 * 20, sheet.GetRow(2).Height);
            Assert.Equal(20 * 20, sheet.GetRow(3).Height);
            Assert.Equal(15 * 256, sheet.GetColumnWidth(0));
            Assert.Equal(20 * 256, sheet.GetColumnWidth(1));
        }

        [Fact]
        public void MultiExportWritesASheetForEachChildWithItsOwnPrintArea()
        {
            WriteMultiDataInfo();
            // Multi=1 makes the job read MultiDataInfo.xml instead of DataInfo.xml.
            Assert.Equal("0", Run("Import=0", "Multi=1")["RunMode"]);

            IWorkbook book = Open(At("multi.xls"));
            Assert.Equal(new[] { "One", "Two" }, Enumerable.Range(0, book.NumberOfSheets).Select(book.GetSheetName));
            Assert.Equal(new[] { "1", "2" }, Cells(book.GetSheet("One"), 1));
            Assert.Equal(new[] { "3" }, Cells(book.GetSheet("Two"), 1));
            // With no title row, the heading is row 1 and the data row 2. Each print area covers
            // row 2 only, across that sheet's own columns.
            Assert.Equal("One!$A$2:$B$2", book.GetPrintArea(0));
            Assert.Equal("Two!$A$2:$A$2", book.GetPrintArea(1));
            Assert.Equal(20 * 256, book.GetSheet("One").GetColumnWidth(0));
            Assert.Equal(20 * 20, book.GetSheet("One").GetRow(1).Height);
        }

        [Theory]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        public void AddSheetAppendsASheetAndKeepsTheOldOnes(string extension)
        {
            IWorkbook old = extension == ".xls" ? new HSSFWorkbook() : (IWorkbook)new XSSFWorkbook();
            old.CreateSheet("Old").CreateRow(0).CreateCell(0).SetCellValue("kept");
            // The old sheet's print area is set so the test can check that appending a sheet keeps
            // it.
            old.SetPrintArea(0, "$A$1:$A$1");
            Save(old, At("book" + extension));
            // The PNG cell is in the second data row, so the appended sheet also holds one
            // picture.
            WriteDataInfo("book" + extension, $"<R><C>a</C><C>1</C></R><R><C>b</C><C ext=\"PNG\" Data=\"{Png}\"/></R>");
            Assert.Equal("0", Run("AddSheet=1")["RunMode"]);

            IWorkbook book = Open(At("book" + extension));
            Assert.Equal(new[] { "Old", "Data" }, Enumerable.Range(0, book.NumberOfSheets).Select(book.GetSheetName));
            Assert.Equal(new[] { "kept" }, Cells(book.GetSheet("Old"), 0));
            Assert.Equal(new[] { "a", "1" }, Cells(book.GetSheet("Data"), 2));
            Assert.Single(book.GetAllPictures());
            Assert.Equal("Old!$A$1:$A$1", book.GetPrintArea(0));
            // The appended sheet is index 1 and gets the same print area as a fresh export.
            Assert.Equal("Data!$A$2:$B$4", book.GetPrintArea(1));
            Assert.Equal(20 * 256, book.GetSheet("Data").GetColumnWidth(1));
            Assert.Equal(20 * 20, book.GetSheet("Data").GetRow(2).Height);
        }

        [Theory]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        public void ImportWritesEverySheetToOutTable(string extension)
        {
            IWorkbook source = extension == ".xls" ? new HSSFWorkbook() : (IWorkbook)new XSSFWorkbook();
            ISheet first = source.CreateSheet("First");
            first.CreateRow(0).CreateCell(0).SetCellValue("a");
            first.GetRow(0).CreateCell(2).SetCellValue("c");
            // Row 1 is never created and row 2 has only column B. This tests both gaps: a missing
            // row and a missing leading cell.
            first.CreateRow(2).CreateCell(1).SetCellValue(7);
            source.CreateSheet("Second");
            Save(source, At("in" + extension));
            Dictionary<string, string> ini = Run("Import=1", "excelpath=" + At("in" + extension));
            Assert.Equal("0", ini["RunMode"]);
            // The job leaves Import and excelpath in place and adds RunMode beside them.
            Assert.Equal("1", ini["Import"]);
            Assert.Equal(At("in" + extension), ini["excelpath"]);

            var doc = new XmlDocument();
            doc.Load(At("outTable.xml"));
            XmlElement[] tables = doc.DocumentElement.ChildNodes.Cast<XmlElement>().ToArray();
            Assert.Equal(new[] { "First", "Second" }, tables.Select(t => t.GetAttribute("name")));
            // A missing cell is an empty value, so values keep their columns; no comma follows the last.
            Assert.Equal(new[] { "a,,c", ",7" }, tables[0].ChildNodes.Cast<XmlElement>().Select(r => r.GetAttribute("data")));
            // A sheet with no rows still gets its table element, with no children.
            Assert.Empty(tables[1].ChildNodes);
        }

        [Fact]
        public void PictureCellGetsAPictureAnchoredOnThatCell()
        {
            WriteDataInfo("pic.xls", $"<R><C>a</C><C ext=\"PNG\" Data=\"{Png}\"/></R>");
            Assert.Equal("0", Run("Import=0")["RunMode"]);

            // pic.xls is HSSF, so the drawing and anchor types can be cast to their HSSF classes.
            var sheet = (HSSFSheet)Open(At("pic.xls")).GetSheetAt(0);
            var picture = (HSSFPicture)((HSSFPatriarch)sheet.DrawingPatriarch).Children.Single();
            Assert.Equal("png", picture.PictureData.SuggestFileExtension());
            var anchor = (HSSFClientAnchor)picture.Anchor;
            // The picture is in column 1 of row 2, after the title and heading rows. Its anchor
            // runs to column 2 and row 3, covering exactly that one cell.
            Assert.Equal((1, 2, 2, 3), (anchor.Col1, anchor.Row1, anchor.Col2, anchor.Row2));
        }

        [Fact]
        public void FailedJobWritesRunModeOneAndTheExceptionUnderLog()
        {
            // No DataInfo.xml is written. The job fails, yet Run still sees exit code 0.
            Dictionary<string, string> missing = Run("Import=0");
            Assert.Equal("1", missing["RunMode"]);
            Assert.Contains("FileNotFoundException", missing["Log"]);

            var old = new HSSFWorkbook();
            old.CreateSheet("Data");
            Save(old, At("book.xls"));
            WriteDataInfo("book.xls", "<R><C>a</C><C>1</C></R>");
            // The book already has a sheet named Data, so appending a second one fails with
            // ArgumentException and the file keeps its single sheet.
            Dictionary<string, string> taken = Run("AddSheet=1");
            Assert.Equal("1", taken["RunMode"]);
            Assert.Contains("ArgumentException", taken["Log"]);
            Assert.Equal(1, Open(At("book.xls")).NumberOfSheets);
        }

        [Fact]
        public void MultiIsTakenBeforeAddSheet()
        {
            WriteMultiDataInfo();
            // AddSheet would need DataInfo.xml, which is not written here. The success and the two
            // sheets show that Multi is handled instead.
            Assert.Equal("0", Run("Multi=1", "AddSheet=1")["RunMode"]);
            Assert.Equal(2, Open(At("multi.xls")).NumberOfSheets);
        }

        [Fact]
        public void ImportOtherThanZeroOrOneWritesNoRunMode()
        {
            WriteDataInfo("out.xls", "<R><C>a</C><C>1</C></R>");
            // Although DataInfo.xml exists, Import=2 writes neither RunMode nor the workbook.
            Assert.False(Run("Import=2").ContainsKey("RunMode"));
            Assert.False(File.Exists(At("out.xls")));
        }
    }
}
