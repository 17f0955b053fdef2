/*
 * Checks that ExcelExport.FillSheet writes a material takeoff as an .xlsx file and returns
 * "success", or the error text when it fails. Info gives each test a wall row with fixed sizes to
 * adjust. FillSheet writes it, and ReadSheet reads the file at SheetPath back through NPOI as one
 * header-keyed dictionary per data row. RevitTests reuses both helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MaterialBase;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ObdaTo;
using Xunit;

namespace SeltaDex.Tests
{
    public class ExcelExportTests
    {
        /// <summary>
        /// Joins the Appdata folder, the Revit add-ins folder for the version, a SeltaDex folder,
        /// and name plus .xlsx.
        /// </summary>
        internal static string SheetPath(string version, string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("Appdata"), "Autodesk", "Revit", "Addins", version, "SeltaDex", name + ".xlsx");
        }

        /// <summary>Reads the first sheet as header text to cell, one dictionary a row.</summary>
        internal static List<Dictionary<string, ICell>> ReadSheet(string path)
        {
            using (var fs = File.OpenRead(path))
            {
                var sheet = new XSSFWorkbook(fs).GetSheetAt(0);
                var header = sheet.GetRow(0);
                var rows = new List<Dictionary<string, ICell>>();
                // Row 0 holds the headers. LastRowNum is the last row's index, hence <=, and a
                // missing row would throw at GetCell.
                for (int i = 1; i <= sheet.LastRowNum; i++)
                {
                    var row = sheet.GetRow(i);
                    // LastCellNum is one past the last cell index. Duplicate header text would
                    // make ToDictionary throw. Keys keep column order because entries are only
                    // ever added, and the header checks rely on that order.
                    rows.Add(Enumerable.Range(0, header.LastCellNum).ToDictionary(c => header.GetCell(c).StringCellValue, c => row.GetCell(c)));
                }
                return rows;
            }
        }

        private static MaterialInfo Info(string material, string unit, double quantity)
        {
            // Every test row starts as a Wall with Thikness 200, ThiknessIn 7.9, area 10 and
            // volume 2.
            return new MaterialInfo(1, 2) { Class = "Wall", Material = material, Unit = unit, Quantity = quantity, Thikness = 200, ThiknessIn = 7.9, Area = 10, Volume = 2, Category = "Walls" };
        }

        [Fact]
        public void FillSheet_WritesTakeoffWithOptionalColumnsUnderTheirHeaders()
        {
            var concrete = Info("Concrete", "M3", 2);
            concrete.Solidity = 40;
            concrete.Warning = "No thickness";
            concrete.SpecificationKey = "rebar";
            concrete.SpecificationValue = 3;
            concrete.UnitCost = 12.5;
            concrete.ServiceLife = 60;
            concrete.ResourceId = "res-1";
            concrete.ExtraInfo.Add("Mark", "A1");
            var steel = Info("Steel", "M2", 10);
            steel.Comment = "beam";
            steel.Solidity = 50;
            steel.ExtraInfo.Add("Fire rating", "R60");

            // The extras come out upper-cased as the last columns, in the order of this array.
            var result = new ExcelExport().FillSheet("takeoff", new List<MaterialInfo> { concrete, steel }, "2020", new[] { "Fire rating", "Mark" }, UnitTypes.MM);

            Assert.Equal("success", result);
            var rows = ReadSheet(SheetPath("2020", "takeoff"));
            // costPerUnit, serviceLife, specialRuleId, specialRuleShare and WARNINGS appear
            // because at least one row sets them; a row without the value gets a blank cell.
            Assert.Equal(new[] { "CLASS", "MATERIAL", "QUANTITY", "QTY_TYPE", "THICKNESS_IN", "THICKNESS_MM", "STRUCTURAL", "AREA_M2", "VOLUME_M3", "COMMENT", "CATEGORY", "costPerUnit", "serviceLife", "OCLID", "SOLIDITY", "specialRuleId", "specialRuleShare", "WARNINGS", "FIRE RATING", "MARK" }, rows[0].Keys);
            var c = rows[0];
            // Solidity scales the M3 row: quantity 2 × 40% = 0.8, and volume 2 likewise becomes
            // 0.8.
            Assert.Equal(0.8, c["QUANTITY"].NumericCellValue, 6);
            Assert.Equal(0.8, c["VOLUME_M3"].NumericCellValue, 6);
            Assert.Equal(7.9, c["THICKNESS_IN"].NumericCellValue);
            Assert.Equal(200, c["THICKNESS_MM"].NumericCellValue);
            Assert.Equal("Solidity 40%", c["COMMENT"].StringCellValue);
            Assert.Equal(12.5, c["costPerUnit"].NumericCellValue);
            Assert.Equal(60, c["serviceLife"].NumericCellValue);
            Assert.Equal("res-1", c["OCLID"].StringCellValue);
            Assert.Equal("rebar", c["specialRuleId"].StringCellValue);
            Assert.Equal(3, c["specialRuleShare"].NumericCellValue);
            Assert.Equal("No thickness", c["WARNINGS"].StringCellValue);
            Assert.Equal("A1", c["MARK"].StringCellValue);
            Assert.Equal(CellType.Blank, c["FIRE RATING"].CellType);
            var s = rows[1];
            // The M2 quantity 10 is left unscaled, while volume 2 × 50% gives 1.
            Assert.Equal(10, s["QUANTITY"].NumericCellValue);
            Assert.Equal(1, s["VOLUME_M3"].NumericCellValue, 6);
            // Solidity text follows an existing comment after a semicolon; on its own it is
            // capitalised, as in the concrete row.
            Assert.Equal("beam; solidity 50%", s["COMMENT"].StringCellValue);
            Assert.Equal(CellType.Blank, s["costPerUnit"].CellType);
            Assert.Equal(CellType.Blank, s["specialRuleShare"].CellType);
            Assert.Equal("R60", s["FIRE RATING"].StringCellValue);
        }

        [Fact]
        public void FillSheet_LeavesOutOptionalColumnsAndSwapsThicknessForInches()
        {
            var brick = Info("Brick", "M3", 2);

            Assert.Equal("success", new ExcelExport().FillSheet("plain", new List<MaterialInfo> { brick }, "2019", new string[0], UnitTypes.In));

            var row = ReadSheet(SheetPath("2019", "plain")).Single();
            Assert.Equal(new[] { "CLASS", "MATERIAL", "QUANTITY", "QTY_TYPE", "THICKNESS_IN", "THICKNESS_MM", "STRUCTURAL", "AREA_M2", "VOLUME_M3", "COMMENT", "CATEGORY", "OCLID", "SOLIDITY" }, row.Keys);
            // Under UnitTypes.In the thickness values trade columns: Thikness 200 goes under
            // THICKNESS_IN and ThiknessIn 7.9 under THICKNESS_MM.
            Assert.Equal(200, row["THICKNESS_IN"].NumericCellValue);
            Assert.Equal(7.9, row["THICKNESS_MM"].NumericCellValue);
            Assert.Equal(2, row["VOLUME_M3"].NumericCellValue);
            Assert.Equal(CellType.Blank, row["SOLIDITY"].CellType);
        }

        [Fact]
        public void FillSheet_ReturnsTheErrorAndRestoresTheCulture()
        {
            // A null Unit with a Solidity set makes FillSheet hit a null reference, which it
            // returns as text rather than throwing.
            var broken = Info("Glass", null, 1);
            broken.Solidity = 10;
            var before = Thread.CurrentThread.CurrentCulture;
            // A non-default culture lets the test see that FillSheet puts back the culture it
            // found, even when it fails.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var result = new ExcelExport().FillSheet("broken", new List<MaterialInfo> { broken }, "2020", new string[0], UnitTypes.MM);

                Assert.Contains("not set to an instance of an object", result);
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }
    }
}
