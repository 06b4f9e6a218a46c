/*
 * Builds grouped make/model Excel reports from TestData's request and response, then reopens the
 * bytes with EPPlus to check them. Each test passes through Processor.GetmScopeReportRequest and
 * composerGroupedMakeModel.Execute and then reads the workbook back. Info finds a label in column
 * A and returns its value from column B, and Headers reads row 1. The template test also shows
 * that rows in MSCOPE_TEMPLATE change column order only when they belong to the request's dealer
 * and are not deleted.
 */
using MARSE.Core;
using mScope.Core;
using mScope.Process.Excel;
using OfficeOpenXml;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace mScope.Tests
{
    public class ReportTests
    {
        public ReportTests()
        {
            // The template test's inserts depend on the database this call prepares before every
            // test.
            TestData.CreateDatabase();
        }

        private static ExcelPackage Build(MarseConstants.ScanModeEnum scanMode)
        {
            // Each build gets a new process id, and the returned workbook bytes are wrapped in a
            // package that the caller must dispose.
            var request = Processor.GetmScopeReportRequest(Guid.NewGuid(), mScopeReportTypeEnum.Excel, TestData.Request(scanMode), TestData.Response());
            var data = composerGroupedMakeModel.Execute(request, "report.xlsx");
            return new ExcelPackage(new MemoryStream(data));
        }

        private static string Info(ExcelWorksheet sheet, string label)
        {
            // Scans column A from the top and returns the column B text of the first row whose
            // trimmed label matches. When no row matches it returns null, which the finance test
            // uses to show that a label is absent.
            for (int row = 1; row <= sheet.Dimension.End.Row; row++)
                if ((sheet.Cells[row, 1].Text ?? "").Trim() == label)
                    return sheet.Cells[row, 2].Text;
            return null;
        }

        private static string[] Headers(ExcelWorksheet sheet)
        {
            // Reads row 1 across the used width, so the array has one entry per used column.
            return Enumerable.Range(1, sheet.Dimension.End.Column).Select(c => sheet.Cells[1, c].Text).ToArray();
        }

        [Fact]
        public void LeaseReportHasInfoSheetAndOneSheetPerTerm()
        {
            using (var excel = Build(MarseConstants.ScanModeEnum.Lease))
            {
                // The info sheet comes first, followed by one sheet per term named by its number,
                // in ascending order.
                Assert.Equal(new[] { "Report Info", "24", "36" }, excel.Workbook.Worksheets.Select(w => w.Name).ToArray());
                var info = excel.Workbook.Worksheets["Report Info"];
                Assert.Single(info.Drawings);
                Assert.Equal("Lease", Info(info, "Scan Mode:"));
                Assert.Equal("02134", Info(info, "ZIP Code:"));
                // The mileage value is shown with a thousands separator.
                Assert.Equal("12,000", Info(info, "Annual Mileage:"));
                Assert.Equal("Honda Financial", Info(info, "Tracked Lender:"));

                var sheet = excel.Workbook.Worksheets["36"];
                Assert.Equal(new[] { "Year", "Make", "Model", "MsCode", "M.Number", "Trim", "MSRP", "Lender", "Payment", "Spread", "Rate", "Residual Value" }, Headers(sheet).Take(12).ToArray());
                // The tracked row, then its competitors by best payment (lowest spread first).
                Assert.Equal("Accord", sheet.Cells[2, 3].Text);
                Assert.Equal("Camry", sheet.Cells[3, 3].Text);
                Assert.Equal("Altima", sheet.Cells[4, 3].Text);
                // The payment cell holds a number (double), not text.
                Assert.Equal(436.0, sheet.Cells[2, 9].Value);
            }
        }

        [Fact]
        public void FinanceReportNamesFinanceAndHasNoResidualColumn()
        {
            using (var excel = Build(MarseConstants.ScanModeEnum.Finance))
            {
                Assert.Equal(3, excel.Workbook.Worksheets.Count);
                Assert.Equal("Finance", Info(excel.Workbook.Worksheets["Report Info"], "Scan Mode:"));
                // Finance reports have no mileage row at all, so Info returns null.
                Assert.Null(Info(excel.Workbook.Worksheets["Report Info"], "Annual Mileage:"));
                var headers = Headers(excel.Workbook.Worksheets["24"]);
                Assert.Contains("Lender Fee", headers);
                Assert.DoesNotContain("Residual Value", headers);
                // The finance payment is stored as a number as well.
                Assert.Equal(424.0, excel.Workbook.Worksheets["24"].Cells[2, 9].Value);
            }
        }

        [Fact]
        public void SavedTemplateOrdersColumnsOnlyForItsDealer()
        {
            const string parameters = "{\"UseReportDefaultColumns\":false,\"ReportSelectedColumns\":[{\"columnName\":\"Lender\"},{\"columnName\":\"Payment\"},{\"columnName\":\"Model\"}]}";
            // The template is saved for dealership 8, so the report for the request's dealer keeps
            // its default column order starting with Year.
            TestData.Run("insert into MSCOPE_TEMPLATE (TEMPLATE_ID, DEALERSHIP_ID, TITLE, SCAN_PARAMETERS) values (3, 8, 'other dealer', @p)", "@p", parameters);
            using (var excel = Build(MarseConstants.ScanModeEnum.Lease))
                Assert.Equal("Year", excel.Workbook.Worksheets["36"].Cells[1, 1].Text);

            // The template now belongs to dealership 7 but is marked deleted, and the default
            // order must still be used.
            TestData.Run("update MSCOPE_TEMPLATE set DEALERSHIP_ID = 7, DELETED_TS = '2026-01-01'");
            using (var excel = Build(MarseConstants.ScanModeEnum.Lease))
                Assert.Equal("Year", excel.Workbook.Worksheets["36"].Cells[1, 1].Text);

            // Once the deletion is cleared, the template applies: its columns come first in the
            // saved order, and the default columns follow, starting with Year.
            TestData.Run("update MSCOPE_TEMPLATE set DELETED_TS = null");
            using (var excel = Build(MarseConstants.ScanModeEnum.Lease))
            {
                var sheet = excel.Workbook.Worksheets["36"];
                Assert.Equal(new[] { "Lender", "Payment", "Model", "Year" }, Headers(sheet).Take(4).ToArray());
                Assert.Equal("Honda Financial", sheet.Cells[2, 1].Text);
                Assert.Equal("Accord", sheet.Cells[2, 3].Text);
                // The selected Model column stays visible, while the default Year column that
                // follows the selected ones is present but hidden.
                Assert.False(sheet.Column(3).Hidden);
                Assert.True(sheet.Column(4).Hidden);
            }
        }
    }
}
