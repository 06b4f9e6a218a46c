/*
 * Reorders a report worksheet's columns to match the column list chosen in the request's template
 * parameters. Requested columns are copied first, in requested order, into a new sheet. The rest
 * follow and are hidden. The original sheet is then deleted and the new sheet takes its name. On a
 * best-deals sheet, the A1 title is merged and centred across the header width, and column 1 stays
 * first. Panes can then be frozen below firstRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using OfficeOpenXml.Table;
using OfficeOpenXml;
using NLog;
using mScope.Core;
using Newtonsoft.Json.Linq;
using OfficeOpenXml.Style;
using System.Drawing;
using mScope.Process.Reports;

namespace mScope.Process.Excel
{
    public class ExcelColumnsTransformation
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static void SetDynamicColumnOrderSheet(ExcelWorksheet excelSheet, bool IsBestDealsSheet, mScopeReportRequest request, int firstRow = 1, bool freeze = true, int freezeCol = 0)
        {
            // Nothing happens when the parameters are absent, the report default columns are
            // requested, or the selection is empty.
            JObject TParams = ReportDataHelper.GetTemplateScanParameters(request);

            if (TParams != null && !TParams.Value<bool>("UseReportDefaultColumns") && TParams["ReportSelectedColumns"].Count() > 0)
            {

                #region Set variables


                List<string> SelectedColumns = TParams["ReportSelectedColumns"].Select(x => x.Value<string>("columnName")).ToList();

                // Header cells are the non-empty cells in row 1. lastColumn is the position of the
                // last of these.
                var pendingColumns = excelSheet.Cells.Where(x => x != null && x.Start.Row == 1 && x.Start.Column > 0 && x.Value != null && !string.IsNullOrEmpty(x.Value.ToString()));
                int lastColumn = pendingColumns.Last().Start.Column;


                IEnumerable<ExcelRangeBase> formattedColumns = pendingColumns.Where(x => SelectedColumns.Contains(x.Value.ToString()));
                IEnumerable<ExcelRangeBase> hiddenColumns = pendingColumns.Where(x => !SelectedColumns.Contains(x.Value.ToString()));

                // Non-empty column-1 cells below the header mark the data rows. If there are none,
                // the method returns before any sheet is added.
                var firstColumn = excelSheet.Cells.Where(x => x.Start.Row > 1 && x.Start.Column == 1 && !string.IsNullOrEmpty(x.Value?.ToString()));

                if (firstColumn.Count() == 0)
                    return;

                int lastRow = firstColumn.Last().Start.Row;

                // The sheet is added before the original is deleted so the copies have a target.
                // It is renamed only after the deletion.
                ExcelWorksheet excelWorksheet = excelSheet.Workbook.Worksheets.Add("temp");
                string sheetName = excelSheet.Name;

                // i is the next destination column. It moves to 2 on best-deals sheets so the
                // detail column keeps column 1.
                int i = 1;
                #endregion


                if (IsBestDealsSheet)
                {
                    //Copy first title column
                    excelSheet.Cells[1, 1, 1, 1].Copy(excelWorksheet.Cells[1, 1, 1, 1]);

                    //Set centered header
                    excelWorksheet.Cells[1, 1, 1, lastColumn].Merge = true;
                    excelWorksheet.Cells[1, 1, 1, lastColumn].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    excelWorksheet.Cells[1, 1, 1, lastColumn].Style.Border.BorderAround(ExcelBorderStyle.Medium, Color.Black);

                    //Copy the first column (Detail)
                    excelSheet.Cells[2, 1, lastRow, 1].Copy(excelWorksheet.Cells[2, 1, lastRow, 1]);

                    i = 2;

                }
                // For example, with headers Year, Make, Price and selection Make, Year: Make goes
                // to column 1, Year to column 2, and Price to column 3, hidden.
                foreach (var selected in SelectedColumns)
                {
                    // Takes the first header with matching text. A selected name with no matching
                    // header is skipped and leaves i unchanged.
                    var cell = formattedColumns.FirstOrDefault(x => x.Value.ToString().Equals(selected));

                    //Copy the columns in the requested order
                    if (cell != null)
                    {
                        excelSheet.Cells[cell.Start.Row, cell.Start.Column, lastRow, cell.Start.Column].Copy(excelWorksheet.Cells[cell.Start.Row, i, lastRow, i]);

                        excelWorksheet.Column(i).Width = excelSheet.Column(cell.Start.Column).Width;

                        if (selected.Equals("Vehicle"))
                        {
                            // Uses the column's position in the new sheet. The freeze set in the
                            // freeze block below replaces this one.
                            excelWorksheet.View.FreezePanes(2, i + 1);
                        }
                        i++;
                    }
                }

                //Copy the columns that were not requested
                foreach (var h in hiddenColumns)
                {
                    // Unrequested columns keep their original relative order after the requested
                    // ones.
                    excelSheet.Cells[h.Start.Row, h.Start.Column, lastRow, h.Start.Column].Copy(excelWorksheet.Cells[h.Start.Row, i, lastRow, i]);


                    excelWorksheet.Column(i).Width = excelSheet.Column(h.Start.Column).Width;
                    excelWorksheet.Column(i).Hidden = true;

                    i++;
                }
                //Delete the original sheet and rename the updated worksheet


                excelSheet.Workbook.Worksheets.Delete(excelSheet);
                // The name is assigned only after the original sheet is deleted, so the two sheets
                // never share a name.
                excelWorksheet.Name = sheetName;

                if (freeze)
                {
                    // The headers are read again because the new sheet's column order differs from
                    // the source sheet's.
                    var pendingExcelHeaders2 = excelWorksheet.Cells.Where(x => x != null && x.Start.Row == 1 && x.Start.Column > 0 && x.Value != null && !string.IsNullOrEmpty(x.Value.ToString()));
                    int lastColumn2 = pendingExcelHeaders2.Last().Start.Column;
                    var excelHeaderList = pendingExcelHeaders2.ToArray();


                    // If the first seven headers are Year, Make, Model, MsCode, M.Number, Trim and
                    // MSRP, the caller's freezeCol is replaced with 7.
                    if (lastColumn2 > 5 && excelHeaderList.Length > 6
                        && excelHeaderList[0].Value.ToString().Trim().Equals("Year")
                        && excelHeaderList[1].Value.ToString().Trim().Equals("Make")
                        && excelHeaderList[2].Value.ToString().Trim().Equals("Model")
                        && excelHeaderList[3].Value.ToString().Trim().Equals("MsCode")
                        && excelHeaderList[4].Value.ToString().Trim().Equals("M.Number")
                        && excelHeaderList[5].Value.ToString().Trim().Equals("Trim")
                        && excelHeaderList[6].Value.ToString().Trim().Equals("MSRP")
                        )
                        freezeCol = 7;

                    // With firstRow 1 and freezeCol 7 this calls FreezePanes(2, 8), which keeps
                    // row 1 and columns A–G in view while scrolling.
                    excelWorksheet.View.FreezePanes(firstRow + 1, freezeCol + 1);
                }
            }
        }





    }
}
