/*
 * Reads the first sheet of a workbook stream into result objects. GetCalculationResults opens the
 * stream as a binary .xls workbook and finds fixed columns by header text, ignoring case. It maps
 * each data row to a CalculationResult, then gives each row its share of the summed
 * ResultAbsolute. GetWorkBook2 opens the stream as .xlsx and stores every cell under its header
 * text in a CalculationResult2. Both copy the input into memory first and skip rows the sheet does
 * not store, and the private helpers return a cell's number or text, or 0 or an empty string for
 * any other cell type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace MaterialBase
{
    public class ExcelImport
    {
        /// <summary>
        /// Returns one CalculationResult per stored data row under the header row, in sheet order,
        /// or an empty list when the sheet has no row after the header. Errors while opening the
        /// workbook are not caught here and reach the caller.
        /// </summary>
        public IEnumerable<CalculationResult> GetCalculationResults(Stream stream)
        {
            List<CalculationResult> calculationResults = new List<CalculationResult>();
            using (MemoryStream streamInMemory = new MemoryStream())
            {
                // The whole input is buffered and rewound to position 0, since the copy leaves the
                // position at the end and the workbook reads from the current position.
                stream.CopyTo(streamInMemory);
                streamInMemory.Position = 0;

                HSSFWorkbook workBook = new HSSFWorkbook(streamInMemory);
                ISheet worksheet = workBook.GetSheetAt(0);
                // LastRowNum is the zero-based index of the last row, so a value below 1 means at
                // most the header row exists.
                if (worksheet.LastRowNum < 1)
                {
                    return calculationResults;
                }

                IRow headerRow = worksheet.GetRow(0);

                // FindIndex gives the position among the header row's stored cells, or -1 when no
                // header matches. That position is used as the column number below, so the two
                // agree only when no empty cell comes before the header in question.
                var classIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "CLASS");
                var ifcIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "IFCMATERIAL");
                var statusIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "RESULT_STATUS");
                var absoluteIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "RESULT_ABSOLUTE");
                var byVolumeIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "RESULT_BY_VOLUME");
                var idIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "DATA_ID");
                var labelIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "DATA_LABEL");
                var intensityQuintileIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "INTENSITY_QUINTILE");
                var absoluteShareQuintileIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "ABSOLUTE_SHARE_QUINTILE");
                var warningIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "WARNINGS");
                var thicknessIndex = headerRow.Cells.FindIndex(c => c.StringCellValue.ToUpper() == "THICKNESS");

                // Running total of ResultAbsolute over all rows read, used afterwards as the base
                // for PercentOfTotal.
                double sum = 0;
                // The bound LastRowNum + 1 makes the last row inclusive, and row 0 is skipped as
                // the header.
                for (int i = 1; i < worksheet.LastRowNum + 1; ++i)
                {
                    IRow dataRow = worksheet.GetRow(i);
                    // A row with nothing in it is not stored in the sheet.
                    if (dataRow == null)
                    {
                        continue;
                    }

                    CalculationResult calculationResult = new CalculationResult();

                    // Required columns are read by column number and must exist: a missing header
                    // (-1) throws. A cell that is not there reads as blank.
                    calculationResult.Class = GetStringResult(dataRow.GetCell(classIndex, MissingCellPolicy.CREATE_NULL_AS_BLANK));
                    calculationResult.IFCMaterial = GetStringResult(dataRow.GetCell(ifcIndex, MissingCellPolicy.CREATE_NULL_AS_BLANK));
                    calculationResult.ResultStatus = GetStringResult(dataRow.GetCell(statusIndex, MissingCellPolicy.CREATE_NULL_AS_BLANK));
                    // Only cells of numeric type give a value, so a number stored as text reads as
                    // 0.
                    calculationResult.ResultAbsolute = GetNumericResult(dataRow.GetCell(absoluteIndex, MissingCellPolicy.CREATE_NULL_AS_BLANK));
                    calculationResult.ResultByVolume = GetNumericResult(dataRow.GetCell(byVolumeIndex, MissingCellPolicy.CREATE_NULL_AS_BLANK));
                    calculationResult.IdData = GetStringResult(dataRow.GetCell(idIndex, MissingCellPolicy.CREATE_NULL_AS_BLANK));
                    calculationResult.DataLabel = GetStringResult(dataRow.GetCell(labelIndex, MissingCellPolicy.CREATE_NULL_AS_BLANK));
                    // For optional columns, -1 for a missing header yields the default.
                    calculationResult.IntensityQuintile = GetNumericResult(dataRow, intensityQuintileIndex);
                    calculationResult.AbsoluteShareQuintile = GetNumericResult(dataRow, absoluteShareQuintileIndex);
                    calculationResult.Warning = GetStringResult(dataRow, warningIndex);
                    var thicknessText = GetStringResult(dataRow, thicknessIndex);
                    double numericThickness = 0;
                    // The flag is true for a nonzero number cell, or for text that parses to a
                    // nonzero number in the current culture.
                    double.TryParse(thicknessText, out numericThickness);
                    calculationResult.IsValidThickness = numericThickness != 0 || GetNumericResult(dataRow, thicknessIndex) != 0;
                    sum += calculationResult.ResultAbsolute;
                    calculationResults.Add(calculationResult);
                }
                if (sum > 0)
                {
                    // Each share is rounded to one decimal. Example: ResultAbsolute values 1, 2
                    // and 7 give a sum of 10 and shares of 10, 20 and 70.
                    calculationResults.ForEach(r => { r.PercentOfTotal = Math.Round(r.ResultAbsolute * 100 / sum, 1); });
                }
                // The last row takes whatever brings the shares to 100, absorbing rounding.
                // Example: three equal rows give 33.3, 33.3 and 33.4. With a zero total every
                // share stays 0.
                if (sum > 0 && calculationResults.Count > 1)
                {
                    calculationResults.Last().PercentOfTotal = 100 - calculationResults.Take(calculationResults.Count - 1).Sum(r => r.PercentOfTotal);
                }
                return calculationResults;
            }
        }

        /// <summary>
        /// Returns one CalculationResult2 per stored data row, or an empty list when the stream is
        /// not a readable .xlsx workbook or has no row after the header.
        /// </summary>
        public IEnumerable<CalculationResult2> GetWorkBook2(Stream stream)
        {
            List<CalculationResult2> results = new List<CalculationResult2>();
            using (MemoryStream streamInMemory = new MemoryStream())
            {
                stream.CopyTo(streamInMemory);
                streamInMemory.Position = 0;

                XSSFWorkbook workBook = null;
                try
                {
                    // Any exception while opening yields the same empty list as a sheet without
                    // data rows.
                    workBook = new XSSFWorkbook(streamInMemory);
                }
                catch
                {
                    return results;
                }
              

                ISheet worksheet = workBook.GetSheetAt(0);
                if (worksheet.LastRowNum < 1)
                {
                    return results;
                }

                IRow headerRow = worksheet.GetRow(0);
                // The list holds header texts in stored-cell order but is indexed by column number
                // further down, so the two line up only when the header row has a cell in each
                // column from the first.
                List<string> headerNames = new List<string>();
                foreach (ICell cell in headerRow.Cells)
                {
                    headerNames.Add(cell.StringCellValue);
                }
                for (int i = 1; i < worksheet.LastRowNum + 1; ++i)
                {
                    IRow dataRow = worksheet.GetRow(i);
                    // A row with nothing in it is not stored in the sheet.
                    if (dataRow == null)
                    {
                        continue;
                    }

                    CalculationResult2 result = new CalculationResult2();
                    for (int j = 0; j < dataRow.Cells.Count; ++j)
                    {
                        // Keys are the header of the cell's column, and a cell that is not there
                        // adds no key. Duplicate header texts make Add throw, and so does a cell
                        // past the header.
                        result.Values.Add(headerNames[dataRow.Cells[j].ColumnIndex], GetResult(dataRow.Cells[j]));
                    }
                    results.Add(result);
                }
                return results;
            }
        }

        /// <summary>
        /// Reads a required column's cell. It returns the number when the cell is numeric, and
        /// otherwise 0, which covers text, blank, boolean and formula cells.
        /// </summary>
        private static double GetNumericResult(ICell cell)
        {
            if (cell.CellType == CellType.Numeric)
            {
                return cell.NumericCellValue;
            }
            return 0;
        }

        /// <summary>
        /// Reads an optional column. A negative index, meaning the header was not found, gives 0,
        /// and so does any non-numeric cell.
        /// </summary>
        private static double GetNumericResult(IRow row, int index)
        {
            if (index >= 0)
            {
                var cell = row.GetCell(index, MissingCellPolicy.CREATE_NULL_AS_BLANK);
                if (cell.CellType == CellType.Numeric)
                {
                    return cell.NumericCellValue;
                }
            }
            return 0;
        }


        /// <summary>
        /// Returns the cell's text only for text cells. Numbers, blanks and formulas give an empty
        /// string.
        /// </summary>
        private static string GetStringResult(ICell cell)
        {
            if (cell.CellType == CellType.String)
            {
                return cell.StringCellValue;
            }
            return string.Empty;
        }

        /// <summary>
        /// Like GetNumericResult(IRow, int) but for text: a negative index or a non-text cell gives
        /// an empty string.
        /// </summary>
        private static string GetStringResult(IRow row, int index)
        {
            if (index >= 0)
            {
                var cell = row.GetCell(index, MissingCellPolicy.CREATE_NULL_AS_BLANK);
                if (cell.CellType == CellType.String)
                {
                    return cell.StringCellValue;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns a cell into a boxed double, string or bool according to its type. Every type
        /// without a direct mapping becomes an empty string.
        /// </summary>
        public static object GetResult(ICell cell)
        {
            switch (cell.CellType)
            {
                case CellType.Blank:
                    return string.Empty;
                case CellType.Numeric:
                    return cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                // Formula cells yield an empty string, not their cached result.
                case CellType.Formula:                
                    return string.Empty;
                case CellType.Error:                            
                    return string.Empty;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Unknown:
                    return string.Empty;
                default:
                    return string.Empty;
            }
        }
    }
}
