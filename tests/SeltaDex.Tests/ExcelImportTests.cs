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
        /// <summary>Writes rows of values (null leaves a blank cell) into a workbook stream.</summary>
        internal static MemoryStream Workbook(IWorkbook workbook, params object[][] rows)
        {
            var sheet = workbook.CreateSheet("Results");
            for (int r = 0; r < rows.Length; r++)
            {
                var row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    var cell = row.CreateCell(c);
                    switch (rows[r][c])
                    {
                        case double d: cell.SetCellValue(d); break;
                        case int i: cell.SetCellValue(i); break;
                        case bool b: cell.SetCellValue(b); break;
                        case string s: cell.SetCellValue(s); break;
                    }
                }
            }
            var stream = new MemoryStream();
            workbook.Write(stream);
            return new MemoryStream(stream.ToArray());
        }

        private static readonly object[] Header = { "class", "IFCMATERIAL", "Result_Status", "RESULT_ABSOLUTE", "RESULT_BY_VOLUME", "DATA_ID", "DATA_LABEL", "INTENSITY_QUINTILE", "absolute_share_quintile", "WARNINGS", "THICKNESS" };

        [Fact]
        public void GetCalculationResults_ReadsColumnsByHeaderAndSharesTheTotal()
        {
            var xls = Workbook(new HSSFWorkbook(), Header,
                new object[] { "Wall", "Concrete", "OK", 1000.0, 400.0, "r1", "Concrete C30", 1, 2, "", "200" },
                new object[] { "Floor", "Steel", "OK", 1000.0, 0.0, "r2", "Steel", 2, 2, "check", "0" },
                new object[] { "Roof", "Wood", "IGNORED", 1000.0, 0.0, "", "", 3, 1, "", 150.0 });

            var results = new ExcelImport().GetCalculationResults(xls).ToList();

            Assert.Equal(3, results.Count);
            var concrete = results[0];
            Assert.Equal(new object[] { "Wall", "Concrete", "OK", 1000.0, 400.0, "r1", "Concrete C30", 1.0, 2.0, "" }, new object[] { concrete.Class, concrete.IFCMaterial, concrete.ResultStatus, concrete.ResultAbsolute, concrete.ResultByVolume, concrete.IdData, concrete.DataLabel, concrete.IntensityQuintile, concrete.AbsoluteShareQuintile, concrete.Warning });
            Assert.Equal("check", results[1].Warning);
            Assert.Equal(new[] { 33.3, 33.3, 33.4 }, results.Select(r => Math.Round(r.PercentOfTotal, 6)));
            // Only a text THICKNESS that parses to a nonzero number is valid.
            Assert.Equal(new[] { true, false, false }, results.Select(r => r.IsValidThickness));
        }

        [Fact]
        public void GetCalculationResults_HeaderOnlySheetGivesNoRows()
        {
            Assert.Empty(new ExcelImport().GetCalculationResults(Workbook(new HSSFWorkbook(), Header)));
        }

        [Fact]
        public void GetWorkBook2_KeysValuesByHeaderWithTheirTypes()
        {
            var xlsx = Workbook(new XSSFWorkbook(),
                new object[] { "MATERIAL", "TONS", "CALCULATED", "NOTE" },
                new object[] { "Concrete", 1.5, true, null },
                new object[] { "Steel", 2.0, false, "see details" });

            var rows = new ExcelImport().GetWorkBook2(xlsx).ToList();

            Assert.Equal(2, rows.Count);
            Assert.Equal(new object[] { "Concrete", 1.5, true, string.Empty }, rows[0].Values.Values);
            Assert.Equal(new[] { "MATERIAL", "TONS", "CALCULATED", "NOTE" }, rows[1].Values.Keys);
            Assert.Equal("see details", rows[1].Values["NOTE"]);
        }

        [Fact]
        public void GetWorkBook2_UnreadableStreamGivesNoRows()
        {
            Assert.Empty(new ExcelImport().GetWorkBook2(new MemoryStream(new byte[] { 1, 2, 3, 4 })));
        }
    }
}
