/*
 * Checks that ExcelImport reads calculation results and plain header-keyed rows from both .xls and
 * .xlsx streams. Workbook builds each input in memory from object arrays, so every test states its
 * sheet inline, gaps in rows and cells included, and hands the stream straight to the reader.
 */
using System;
using System.IO;
using System.Linq;
using MaterialBase;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace SeltaDex.Tests
{
    public class ExcelImportTests
    {
        /// <summary>
        /// Writes rows of values into a workbook stream: a null value leaves a blank cell, DBNull no
        /// cell at all, and a null row no row.
        /// </summary>
        internal static MemoryStream Workbook(IWorkbook workbook, params object[][] rows)
        {
            var sheet = workbook.CreateSheet("Results");
            for (int r = 0; r < rows.Length; r++)
            {
                // A null row creates nothing at index r, leaving a gap in the sheet's row numbers
                // rather than moving later rows up.
                if (rows[r] == null)
                {
                    continue;
                }

                var row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    if (rows[r][c] is DBNull)
                    {
                        continue;
                    }

                    // A null value, or any type not matched below, still gets a cell but no value,
                    // so it reads back as blank.
                    var cell = row.CreateCell(c);
                    switch (rows[r][c])
                    {
                        case double d: cell.SetCellValue(d); break;
                        // An int is stored as a numeric cell and reads back as a double, so 1
                        // becomes 1.0.
                        case int i: cell.SetCellValue(i); break;
                        case bool b: cell.SetCellValue(b); break;
                        case string s: cell.SetCellValue(s); break;
                    }
                }
            }
            var stream = new MemoryStream();
            workbook.Write(stream);
            // Copying the bytes gives the reader a stream at position 0, and ToArray works even if
            // Write closed the first stream.
            return new MemoryStream(stream.ToArray());
        }

        private static readonly object[] Header = { "class", "IFCMATERIAL", "Result_Status", "RESULT_ABSOLUTE", "RESULT_BY_VOLUME", "DATA_ID", "DATA_LABEL", "INTENSITY_QUINTILE", "absolute_share_quintile", "WARNINGS", "THICKNESS" };

        [Fact]
        public void GetCalculationResults_ReadsColumnsByHeaderAndSharesTheTotal()
        {
            // HSSFWorkbook writes the older .xls format. The null row sits at index 3, between the
            // Steel and Wood rows.
            var xls = Workbook(new HSSFWorkbook(), Header,
                new object[] { "Wall", "Concrete", "OK", 1000.0, 400.0, "r1", "Concrete C30", 1, 2, "", "200" },
                new object[] { "Floor", "Steel", "OK", 1000.0, 0.0, "r2", "Steel", 2, 2, "check", "0" },
                null,
                new object[] { "Roof", "Wood", "IGNORED", 1000.0, 0.0, DBNull.Value, "Pine", 3, 1, DBNull.Value, 150.0 });

            var results = new ExcelImport().GetCalculationResults(xls).ToList();

            Assert.Equal(3, results.Count);
            var concrete = results[0];
            Assert.Equal(new object[] { "Wall", "Concrete", "OK", 1000.0, 400.0, "r1", "Concrete C30", 1.0, 2.0, "" }, new object[] { concrete.Class, concrete.IFCMaterial, concrete.ResultStatus, concrete.ResultAbsolute, concrete.ResultByVolume, concrete.IdData, concrete.DataLabel, concrete.IntensityQuintile, concrete.AbsoluteShareQuintile, concrete.Warning });
            Assert.Equal("check", results[1].Warning);
            // Each RESULT_ABSOLUTE is 1000 of a 3000 total, 33.333...% apiece; the shares come out
            // as 33.3, 33.3 and 33.4, which add to exactly 100.
            Assert.Equal(new[] { 33.3, 33.3, 33.4 }, results.Select(r => Math.Round(r.PercentOfTotal, 6)));
            // The empty row is skipped, and cells that are not there read as empty.
            Assert.Equal(new object[] { "Wood", "IGNORED", "", "Pine", 3.0, 1.0, "" }, new object[] { results[2].IFCMaterial, results[2].ResultStatus, results[2].IdData, results[2].DataLabel, results[2].IntensityQuintile, results[2].AbsoluteShareQuintile, results[2].Warning });
            // A THICKNESS that is a nonzero number, as text or as a number, is valid.
            Assert.Equal(new[] { true, false, true }, results.Select(r => r.IsValidThickness));
        }

        [Fact]
        public void GetCalculationResults_HeaderOnlySheetGivesNoRows()
        {
            Assert.Empty(new ExcelImport().GetCalculationResults(Workbook(new HSSFWorkbook(), Header)));
        }

        [Fact]
        public void GetWorkBook2_KeysValuesByHeaderWithTheirTypes()
        {
            // XSSFWorkbook writes .xlsx. This sheet has none of the calculation headers, and
            // GetWorkBook2 keys each row by the texts of its first row.
            var xlsx = Workbook(new XSSFWorkbook(),
                new object[] { "MATERIAL", "TONS", "CALCULATED", "NOTE" },
                new object[] { "Concrete", 1.5, true, null },
                null,
                new object[] { "Steel", DBNull.Value, false, "see details" });

            var rows = new ExcelImport().GetWorkBook2(xlsx).ToList();

            Assert.Equal(2, rows.Count);
            // Cell types carry through: text stays a string, 1.5 a double, true a bool, and the
            // blank NOTE cell reads as string.Empty.
            Assert.Equal(new object[] { "Concrete", 1.5, true, string.Empty }, rows[0].Values.Values);
            // A cell that is not there leaves its header out; the others keep theirs.
            Assert.Equal(new[] { "MATERIAL", "CALCULATED", "NOTE" }, rows[1].Values.Keys);
            Assert.Equal(new object[] { false, "see details" }, new[] { rows[1].Values["CALCULATED"], rows[1].Values["NOTE"] });
        }

        [Fact]
        public void GetWorkBook2_UnreadableStreamGivesNoRows()
        {
            // Four bytes that form no workbook give an empty sequence rather than an exception.
            Assert.Empty(new ExcelImport().GetWorkBook2(new MemoryStream(new byte[] { 1, 2, 3, 4 })));
        }
    }
}
