/*
 * Writes a list of MaterialInfo to a one-sheet .xlsx file, returning "success" or the message of
 * any exception. The file goes in a folder under the roaming application data directory, chosen by
 * the Revit version. FillSheet first decides from the whole list which optional columns exist,
 * then works out where the additional property columns begin. It writes the header row and one row
 * per material, creating all cells up front. Volume, quantity and comment are filled last in each
 * row because Solidity changes them. The thread culture is set to en-US while writing and restored
 * on both the success and the exception path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using MaterialBase;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ObdaTo
{
    public class ExcelExport
    {
        /// <summary>
        /// Header texts of every fixed and optional column FillSheet can write, spelled and cased
        /// as written there. Additional property headers are not among them.
        /// </summary>
        public static readonly IEnumerable<string> RESERVED_WORDS = new List<string> { "CLASS", "MATERIAL", "QUANTITY", "QTY_TYPE", "THICKNESS_MM","THICKNESS_IN", "STRUCTURAL", "AREA_M2", "VOLUME_M3", "COMMENT", "CATEGORY", "costPerUnit", "maintenanceCostPerUnit", "serviceLife", "OCLID", "SOLIDITY", "specialRuleId", "specialRuleShare", "WARNINGS" };


        /// <summary>
        /// name becomes the file name before .xlsx and revitVersion becomes a folder name.
        /// Additional property columns follow the named ones in the order given, with upper-cased
        /// headers. Failures are returned as the exception message instead of being thrown.
        /// </summary>
        public string FillSheet(string name, List<MaterialInfo> materialList, string revitVersion, IEnumerable<string> additionalPropertiesNames, UnitTypes thicknessUnits)
        {
            var prev = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Index of the last column before the additional properties. The 13 fixed columns
                // end at index 12 (SOLIDITY). Each optional column shifts it by one and the
                // special rule pair by two, and WARNINGS, when present, takes this very index.
                int startColumnExtra = 12;
                // A column is included when any material has a value for it, and rows without one
                // leave that cell blank.
                bool containsWarnings = materialList.Any(m => !String.IsNullOrEmpty(m.Warning));
                bool containsSpecialRuleId = materialList.Any(m => !String.IsNullOrEmpty(m.SpecificationKey));
                bool containsCostAndLca = materialList.Any(m => m.UnitCost.HasValue);
                bool containsCostPerM3 = false;
                bool containsLifeTimeProps = materialList.Any(m => m.ServiceLife.HasValue);
                if (containsWarnings)
                {
                    startColumnExtra++;
                }
                if (containsSpecialRuleId)
                {
                    startColumnExtra += 2;
                }
                if (containsCostAndLca)
                {
                    startColumnExtra++;
                }
                if (containsCostPerM3)
                {
                    startColumnExtra++;
                }
                if (containsLifeTimeProps)
                {
                    startColumnExtra++;
                }
                // Total column count. Example: warnings present, no other optional column and two
                // additional properties give startColumnExtra 13, WARNINGS in column 13,
                // properties in 14 and 15, and 16 columns.
                int columnCount = startColumnExtra + additionalPropertiesNames.Count() + 1;
                // Output folder for each revitVersion under the roaming application data
                // directory. CreateDirectory makes any missing levels and leaves an existing
                // folder as it is.
                string path = System.Environment.ExpandEnvironmentVariables("%Appdata%") + "\\Autodesk\\Revit\\Addins\\" + revitVersion + "\\SeltaDex";
                Directory.CreateDirectory(path);

                // FileMode.Create replaces an earlier file of the same name.
                using (var fs = new FileStream(path + "\\" + name
                    + ".xlsx", FileMode.Create, FileAccess.Write))
                {
                    // With en-US, the String.Format calls that build solidity comments write
                    // decimals with a point, whatever the user's culture.
                    Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
                    XSSFWorkbook workbook = new XSSFWorkbook();
                    XSSFSheet sheet = (XSSFSheet)workbook.CreateSheet("Material");    //create a worksheet
                    int rowIndex = 0;
                    IRow row = sheet.CreateRow(rowIndex);
                    // Every cell up to columnCount is created first, so the GetCell calls below
                    // never return null. Cells that are not set stay blank.
                    for (int i = 0; i < columnCount; ++i)
                    {
                        row.CreateCell(i);
                    }
                    int j = 0;
                    row.GetCell(j++).SetCellValue("CLASS");
                    row.GetCell(j++).SetCellValue("MATERIAL");
                    // Remembered so the quantity can be overwritten once Solidity is known.
                    var quanColumn = j;
                    row.GetCell(j++).SetCellValue("QUANTITY");
                    row.GetCell(j++).SetCellValue("QTY_TYPE");
                    // Every branch writes THICKNESS_IN in column 4 and THICKNESS_MM in column 5.
                    // Only the data rows depend on thicknessUnits.
                    switch (thicknessUnits)
                    {
                        case UnitTypes.MM:
                            row.GetCell(j++).SetCellValue("THICKNESS_IN");
                            row.GetCell(j++).SetCellValue("THICKNESS_MM");
                            break;
                        case UnitTypes.In:
                            row.GetCell(j++).SetCellValue("THICKNESS_IN");
                            row.GetCell(j++).SetCellValue("THICKNESS_MM");
                            break;
                        default:
                            row.GetCell(j++).SetCellValue("THICKNESS_IN");
                            row.GetCell(j++).SetCellValue("THICKNESS_MM");
                            break;
                    }
                    
                    row.GetCell(j++).SetCellValue("STRUCTURAL");
                    row.GetCell(j++).SetCellValue("AREA_M2");
                    var volumeColumn = j;
                    row.GetCell(j++).SetCellValue("VOLUME_M3");
                    var commentColumnIndex = j;
                    row.GetCell(j++).SetCellValue("COMMENT");
                    row.GetCell(j++).SetCellValue("CATEGORY");
                    if (containsCostAndLca)
                    {
                        row.GetCell(j++).SetCellValue("costPerUnit");
                    }
                    if (containsCostPerM3)
                    {
                        row.GetCell(j++).SetCellValue("maintenanceCostPerUnit");
                    }
                    if (containsLifeTimeProps)
                    {
                        row.GetCell(j++).SetCellValue("serviceLife");
                    }
                    row.GetCell(j++).SetCellValue("OCLID");
                    row.GetCell(j++).SetCellValue("SOLIDITY");
                    if (containsSpecialRuleId)
                    {
                        row.GetCell(j++).SetCellValue("specialRuleId");
                        // specialRuleShare is written without advancing j, which is reset below
                        // anyway.
                        row.GetCell(j).SetCellValue("specialRuleShare");
                    }
                    if (containsWarnings)
                    {
                        // WARNINGS sits at startColumnExtra, the column right after the last
                        // optional column.
                        row.GetCell(startColumnExtra).SetCellValue("WARNINGS");
                    }

                    // Pre-incrementing j puts the first additional property one column past
                    // startColumnExtra.
                    j = startColumnExtra;
                    foreach (string additionalPropertyName in additionalPropertiesNames)
                    {
                        j++;
                        row.GetCell(j).SetCellValue(additionalPropertyName.ToUpper());
                    }

                    rowIndex++;

                    foreach (MaterialInfo materialInfo in materialList)
                    {
                        j = 0;
                        row = sheet.CreateRow(rowIndex);
                        for (int i = 0; i < columnCount; ++i)
                        {
                            row.CreateCell(i);
                        }
                        row.GetCell(j++).SetCellValue(materialInfo.Class);
                        row.GetCell(j++).SetCellValue(materialInfo.Material);
                        row.GetCell(j++).SetCellValue(materialInfo.Quantity);
                        row.GetCell(j++).SetCellValue(materialInfo.Unit);
                        // With In, Thikness goes under THICKNESS_IN and ThiknessIn under
                        // THICKNESS_MM. Otherwise ThiknessIn goes under THICKNESS_IN.
                        if (thicknessUnits.Equals(UnitTypes.In))
                        {
                            row.GetCell(j++).SetCellValue(materialInfo.Thikness);
                            row.GetCell(j++).SetCellValue(materialInfo.ThiknessIn);
                        }
                        else
                        {
                            row.GetCell(j++).SetCellValue(materialInfo.ThiknessIn);
                            row.GetCell(j++).SetCellValue(materialInfo.Thikness);
                        }

                        row.GetCell(j++).SetCellValue(materialInfo.Structural);
                        row.GetCell(j++).SetCellValue(materialInfo.Area);
                        j++; //Volume we need to do later
                        j++; //comment we need to do later
                        row.GetCell(j++).SetCellValue(materialInfo.Category);
                        if (containsCostAndLca)
                        {
                            // j advances even when the value is missing, keeping later cells
                            // aligned with the header, and the cell stays blank.
                            if (materialInfo.UnitCost.HasValue)
                            {
                                row.GetCell(j).SetCellValue(materialInfo.UnitCost.Value);
                            }
                            j++;
                        }
                        if (containsCostPerM3)
                        {
                            if (materialInfo.AnnualMaintanceCost.HasValue)
                            {
                                row.GetCell(j).SetCellValue(materialInfo.AnnualMaintanceCost.Value);
                            }
                            j++;
                        }
                        if (containsLifeTimeProps)
                        {
                            if (materialInfo.ServiceLife.HasValue)
                            {
                                row.GetCell(j).SetCellValue(materialInfo.ServiceLife.Value);
                            }
                            j++;
                        }
                        row.GetCell(j++).SetCellValue(materialInfo.ResourceId);
                        if (materialInfo.Solidity.HasValue)
                        {
                            row.GetCell(j).SetCellValue(materialInfo.Solidity.Value);
                        }
                        j++;
                        // Mirrors the header: the key goes under specialRuleId, and the share,
                        // when present, goes under specialRuleShare without advancing j.
                        if (containsSpecialRuleId)
                        {
                            row.GetCell(j++).SetCellValue(materialInfo.SpecificationKey);
                            if (materialInfo.SpecificationValue.HasValue)
                            {
                                row.GetCell(j).SetCellValue(materialInfo.SpecificationValue.Value);
                            }
                        }
                        if (containsWarnings)
                        {
                            row.GetCell(startColumnExtra).SetCellValue(materialInfo.Warning);
                        }

                        // Solidity is applied as a percentage. Example: Volume 2.0 and Solidity 40
                        // write 0.8 under VOLUME_M3. The quantity is scaled the same way only when
                        // Unit is exactly "M3".
                        if (materialInfo.Solidity.HasValue)
                        {
                            row.GetCell(volumeColumn).SetCellValue(materialInfo.Volume * materialInfo.Solidity.Value / 100);
                            // A null Unit makes this call throw, which ends the export with the
                            // exception message returned.
                            if (materialInfo.Unit.Equals("M3"))
                            {
                                row.GetCell(quanColumn).SetCellValue(materialInfo.Quantity * materialInfo.Solidity.Value / 100);
                            }
                            if (String.IsNullOrEmpty(materialInfo.Comment))
                            {
                                // This resource format receives the solidity as argument 0, while
                                // the format below takes the comment first and the solidity
                                // second.
                                row.GetCell(commentColumnIndex).SetCellValue(String.Format(MaterialBase.Properties.Resource.CommentSolidityEmptyFormat, materialInfo.Solidity.Value));
                            }
                            else
                            {

                                row.GetCell(commentColumnIndex).SetCellValue(String.Format(MaterialBase.Properties.Resource.CommentSolidityFormat, materialInfo.Comment, materialInfo.Solidity.Value));
                            }

                        }
                        else
                        {
                            // Without Solidity, volume and comment are written unchanged.
                            row.GetCell(volumeColumn).SetCellValue(materialInfo.Volume);
                            row.GetCell(commentColumnIndex).SetCellValue(materialInfo.Comment);
                        }

                        j = startColumnExtra;
                        // Values are looked up by the name as passed, not the upper-cased header
                        // text, and a name missing from ExtraInfo leaves the cell blank.
                        foreach (string additionalPropertyName in additionalPropertiesNames)
                        {
                            j++;
                            if (materialInfo.ExtraInfo.ContainsKey(additionalPropertyName))
                            {
                                row.GetCell(j).SetCellValue(materialInfo.ExtraInfo[additionalPropertyName]);
                            }
                        }
                        rowIndex++;
                    }
                    // The workbook is written to the file before the culture is restored and
                    // before the using block closes the stream.
                    workbook.Write(fs);
                    Thread.CurrentThread.CurrentCulture = prev;
                    return "success";
                }
            }

            catch (Exception e)
            {
                // Reached from any failure, including creating the folder or file, so the culture
                // is restored here as well.
                Thread.CurrentThread.CurrentCulture = prev;
                return e.Message;
            }
        }

    }
}
