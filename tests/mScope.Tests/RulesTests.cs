/*
 * Tests ReportDataHelper's sorting rules, its report texts and target-acquisition payment math,
 * and also which named style ExcelHelper puts on a cell. The fixed items differ in payment,
 * spread, PVI, weighted spread and MSRP, so each sort type produces its own order. No test here
 * uses the database.
 */
using MARSE.Core;
using mScope.Core;
using mScope.Core.Response;
using mScope.Process.Excel;
using mScope.Process.Reports;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace mScope.Tests
{
    public class RulesTests
    {
        private static List<mScopeVehicleResponse> Items()
        {
            // The third argument orders LowestPayment: 250, 260, 280 and 300 give 2, 9, 3, 1. The
            // fourth orders plain BestPayment: null, -5, 1 and 20 give 3, 2, 9, 1, so the null
            // comes first.
            var a = TestData.Item(1, "A", 300, 20, mScopeLegend.None);
            var b = TestData.Item(2, "B", 250, -5, mScopeLegend.None);
            var c = TestData.Item(3, "C", 280, null, mScopeLegend.None);
            var d = TestData.Item(9, "D", 260, 1, mScopeLegend.None);
            // HighestPVI sorts these descending: 9, 5, 3 and 1 give 3, 1, 9, 2.
            a.programInfo.PVI = 5; b.programInfo.PVI = 1; c.programInfo.PVI = 9; d.programInfo.PVI = 3;
            // Weighted BestPayment sorts these ascending: 0, 1, 2 and 3 give 9, 1, 3, 2.
            a.weightedSpread = 1; b.weightedSpread = 3; c.weightedSpread = 2; d.weightedSpread = 0;
            a.comparedWeightedPayment = 100;
            return new List<mScopeVehicleResponse> { a, b, c, d };
        }

        private static int[] Sort(mScopeSortTypeEnum sortBy, bool weighted = false)
        {
            // The vehicles exist only for ids 1 to 3. HighestMSRP orders 45000, 30000 and 20000 as
            // 2, 1, 3, and id 9 has no vehicle and comes last.
            var vehicles = new[] { TestData.Vehicle(1, "2024", "A", "A", 30000), TestData.Vehicle(2, "2024", "B", "B", 45000), TestData.Vehicle(3, "2024", "C", "C", 20000) };
            return ReportDataHelper.GetSort(Items(), sortBy, weighted, vehicles).Select(i => i.id).ToArray();
        }

        [Fact]
        public void GetSortOrdersEachSortType()
        {
            Assert.Equal(new[] { 3, 2, 9, 1 }, Sort(mScopeSortTypeEnum.BestPayment));
            Assert.Equal(new[] { 9, 1, 3, 2 }, Sort(mScopeSortTypeEnum.BestPayment, true));
            Assert.Equal(new[] { 3, 1, 9, 2 }, Sort(mScopeSortTypeEnum.HighestPVI));
            Assert.Equal(new[] { 2, 9, 3, 1 }, Sort(mScopeSortTypeEnum.LowestPayment));
            Assert.Equal(new[] { 2, 3, 9, 1 }, Sort(mScopeSortTypeEnum.LowestPayment, true));
            Assert.Equal(new[] { 2, 1, 3, 9 }, Sort(mScopeSortTypeEnum.HighestMSRP));
            // The Vehicle sort orders A, B, C, and id 9, which has no vehicle, comes last.
            Assert.Equal(new[] { 1, 2, 3, 9 }, Sort(mScopeSortTypeEnum.Vehicle));
            var unpriced = Items();
            // Item 2 loses its programInfo and no vehicles are passed. HighestPVI must not throw,
            // and the item without PVI ends last.
            unpriced[1].programInfo = null;
            Assert.Equal(new[] { 3, 1, 9, 2 }, ReportDataHelper.GetSort(unpriced, mScopeSortTypeEnum.HighestPVI, false, null).Select(i => i.id));
        }

        [Fact]
        public void GetSortOfReportRowsOrdersByWeightedSpreadPaymentAndMsrp()
        {
            // Each row copies its item's fields. Id 9 gets no vehicle, and the others get an MSRP
            // of 10000 times their id.
            var rows = Items().Select(i => new ReportData { Item = i, programInfo = i.programInfo, weightedSpread = i.weightedSpread, Vehicle = i.id == 9 ? null : TestData.Vehicle(i.id, "2024", "X", "X", 10000 * i.id) }).ToList();
            // On report rows, BestPayment orders by weighted spread ascending.
            Assert.Equal(new[] { 9, 1, 3, 2 }, ReportDataHelper.GetSort(rows, mScopeSortTypeEnum.BestPayment).Select(r => r.Item.id));
            Assert.Equal(new[] { 2, 9, 3, 1 }, ReportDataHelper.GetSort(rows, mScopeSortTypeEnum.LowestPayment).Select(r => r.Item.id));
            // MSRPs of 30000, 20000 and 10000 give 3, 2, 1, and the row without a vehicle comes
            // last.
            Assert.Equal(new[] { 3, 2, 1, 9 }, ReportDataHelper.GetSort(rows, mScopeSortTypeEnum.HighestMSRP).Select(r => r.Item.id));
        }

        private static mScopeReportRequest Report(mScopeParameters parameters)
        {
            // Only processParams is set, which is all the text helpers below read.
            return new mScopeReportRequest { mScopeRequest = new mScopeRequest { processParams = parameters } };
        }

        [Fact]
        public void ReportTextsDescribeTheScanSettings()
        {
            // With the default base and adjustment type, the text reads MSRP and a dollar amount,
            // and a negative adjustment is shown as a minus sign.
            Assert.Equal("Selling Price = MSRP - $250.00", ReportDataHelper.GetScanType(Report(new mScopeParameters { desiredAdjustment = -250 })));
            // The Cost base is labelled Invoice, and a percent adjustment is shown as a percentage
            // of Invoice.
            Assert.Equal("Selling Price = Invoice + 2.00% of Invoice", ReportDataHelper.GetScanType(Report(new mScopeParameters { priceBase = mScopePriceBaseTypeEnum.Cost, desiredAdjustmentType = mScopeDollarPercentEnum.Percent, desiredAdjustment = 2 })));
            Assert.Equal("$1,500.00", ReportDataHelper.GetCustomerCashType(Report(new mScopeParameters { customerCash = 1500 })));
            // A percent customer cash is worded as a share of MSRP, with no decimals.
            Assert.Equal("10% of MSRP", ReportDataHelper.GetCustomerCashType(Report(new mScopeParameters { customerCash = 10, customerCashType = mScopeDollarPercentEnum.Percent })));

            // The spread type and method are left at their defaults, which the texts below render
            // as dollars and "Payment Difference".
            var dollars = Report(new mScopeParameters { tgtAcquisition = new mScopeTargetAcquisionRequest { spreadValue = 20, keepRatios = true, roundTo = new mScopeTargetAcquisionRoundTo { Residual = true, Rebate = 50 } } });
            Assert.Equal("$+20.00", ReportDataHelper.GetTASpreadValue(dollars));
            Assert.Equal("Payment Difference", ReportDataHelper.GetTAProration(dollars));
            Assert.Equal("On", ReportDataHelper.GetTAMaintainRatiosAtLimits(dollars));
            Assert.Equal("Off", ReportDataHelper.GetTASpreadFromComparedWeightedPayment(dollars));
            Assert.Equal("To Nearest Integer", ReportDataHelper.GetTAResidualRoundingRule(dollars));
            Assert.Equal("To Nearest $50.00", ReportDataHelper.GetTARebateRoundingRule(dollars));
            Assert.Equal("Off", ReportDataHelper.GetTAIncentiveRoundingRule(dollars));
            // A dollar spread gives the spread value itself, 20, whatever the payment is.
            Assert.Equal(20, ReportDataHelper.GetTAPayment(dollars, 400));
            Assert.Equal(4, ReportDataHelper.GetTAPaymentDelta(dollars, 400, 370), 6);
            // Without a payment the delta is 0.
            Assert.Equal(0, ReportDataHelper.GetTAPaymentDelta(dollars, null, 370));

            var percent = Report(new mScopeParameters { tgtAcquisition = new mScopeTargetAcquisionRequest { spreadType = mScopeDollarPercentEnum.Percent, spreadValue = -5, Method = mScopeTargetAcquisionMethodEnum.GainLoss } });
            Assert.Equal("-5.00%", ReportDataHelper.GetTASpreadValue(percent));
            Assert.Equal("Gain/Loss Difference", ReportDataHelper.GetTAProration(percent));
            Assert.Equal("Off", ReportDataHelper.GetTAResidualRoundingRule(percent));
            // A percent spread is taken from the payment: -5 percent of 400 is -20.
            Assert.Equal(-20, ReportDataHelper.GetTAPayment(percent, 400));
            // Without a payment the result is 0.
            Assert.Equal(0, ReportDataHelper.GetTAPayment(percent, null));
            // dbltostr rounds to two decimals and adds a thousands separator.
            Assert.Equal("1,234.57", 1234.567.dbltostr());
        }

        [Fact]
        public void ExcelHelperPicksStylesByLegendAndValue()
        {
            using (var excel = new ExcelPackage())
            {
                // The named styles are registered on the package first, so the cells below can use
                // them by name.
                ExcelHelper.AddStyles(excel);
                var ews = excel.Workbook.Worksheets.Add("s");
                // Any non-null object acts as the parent. With a null parent, as in cell (1,5),
                // AddCurrency writes no value.
                var parent = new object();
                // The legend picks the style: Captive gives the green dollar style, NonCaptive
                // gives yellow, and no legend gives white.
                ExcelHelper.AddCurrency(ews, parent, (double?)10, 1, 1, mScopeLegend.Captive);
                ExcelHelper.AddCurrency(ews, parent, (double?)10, 1, 2, mScopeLegend.NonCaptive);
                ExcelHelper.AddCurrency(ews, parent, (double?)10, 1, 3);
                // A null amount with a legend is written as 0 in RedStyle.
                ExcelHelper.AddCurrency(ews, parent, (double?)null, 1, 4, mScopeLegend.Captive);
                ExcelHelper.AddCurrency(ews, null, (double?)10, 1, 5);
                // Gradient cells: 15 and -15 get different gradient styles, and 0 with a legend
                // falls back to that legend's dollar style.
                ExcelHelper.AddCurrencyWithGradient(ews, parent, 15, 2, 1);
                ExcelHelper.AddCurrencyWithGradient(ews, parent, -15, 2, 2);
                ExcelHelper.AddCurrencyWithGradient(ews, parent, 0, 2, 3, mScopeLegend.Captive);
                // An explicit style name applies when there is a value. A null value gets
                // WhiteStyle instead.
                ExcelHelper.AddCurrency(ews, parent, (double?)405, 3, 1, StyleNames.DollarRedStyle);
                ExcelHelper.AddCurrency(ews, parent, (double?)null, 3, 2, StyleNames.DollarRedStyle);
                // Text with a null parent and null value still gets RedStyle, and "Ally" with a
                // legend gets that legend's text style.
                ExcelHelper.AddText(ews, null, null, 4, 1, mScopeLegend.Captive);
                ExcelHelper.AddText(ews, parent, "Ally", 4, 2, mScopeLegend.NonCaptive);
                ExcelHelper.AddText(ews, parent, "Ally", 4, 3, mScopeLegend.Captive, ExcelHorizontalAlignment.Center);
                // Rates are stored as fractions: 5.25 becomes 0.0525.
                ExcelHelper.AddRate(ews, parent, 5.25, MarseConstants.CalcTypeEnum.Cap, 5, 1, mScopeLegend.Captive);
                ExcelHelper.AddPVIIfExistWithColor(ews, parent, null, 5, 2, mScopeLegend.NonCaptive);
                // A residual that is not rounded, with the NonCaptive legend, gets the yellow
                // percent style.
                ExcelHelper.AddResidualIfExistWithColor(ews, parent, 58.5, 5, 3, false, mScopeLegend.NonCaptive);
                // A NaN rate writes no value. The legend overload and the explicit-style overload
                // give RedStyle, and the plain overload gives WhiteStyle.
                ExcelHelper.AddRate(ews, parent, double.NaN, MarseConstants.CalcTypeEnum.ADO, 6, 1, mScopeLegend.Captive);
                ExcelHelper.AddRate(ews, parent, double.NaN, 6, 2, StyleNames.RateWhiteStyle);
                ExcelHelper.AddRate(ews, parent, double.NaN, 6, 3);

                Assert.Equal(nameof(StyleNames.ResidualIfExistWithColorGreenStyleDollar), ews.Cells[1, 1].StyleName);
                Assert.Equal(nameof(StyleNames.ResidualIfExistWithColorYellowStyleDollar), ews.Cells[1, 2].StyleName);
                Assert.Equal(nameof(StyleNames.ResidualIfExistWithColorWhiteStyleDollar), ews.Cells[1, 3].StyleName);
                Assert.Equal(nameof(StyleNames.RedStyle), ews.Cells[1, 4].StyleName);
                Assert.Equal(0.0, ews.Cells[1, 4].Value);
                Assert.Null(ews.Cells[1, 5].Value);
                Assert.Equal(nameof(StyleNames.GradientStyle251_110_107), ews.Cells[2, 1].StyleName);
                Assert.Equal(nameof(StyleNames.GradientStyle100_179_21), ews.Cells[2, 2].StyleName);
                Assert.Equal(nameof(StyleNames.ResidualIfExistWithColorGreenStyleDollar), ews.Cells[2, 3].StyleName);
                Assert.Equal(nameof(StyleNames.DollarRedStyle), ews.Cells[3, 1].StyleName);
                Assert.Equal(nameof(StyleNames.WhiteStyle), ews.Cells[3, 2].StyleName);
                Assert.Equal(nameof(StyleNames.RedStyle), ews.Cells[4, 1].StyleName);
                Assert.Equal(nameof(StyleNames.RateYellowStyle), ews.Cells[4, 2].StyleName);
                Assert.Equal(nameof(StyleNames.TextAlignmentCenterGreenStyle), ews.Cells[4, 3].StyleName);
                Assert.Equal(0.0525m, ews.Cells[5, 1].Value);
                Assert.Equal(nameof(StyleNames.RedStyle), ews.Cells[5, 2].StyleName);
                Assert.Equal(nameof(StyleNames.ResidualNotRoundToIfExistWithColorYellowStylePercent), ews.Cells[5, 3].StyleName);
                Assert.Equal(new[] { nameof(StyleNames.RedStyle), nameof(StyleNames.RedStyle), nameof(StyleNames.WhiteStyle) }, Enumerable.Range(1, 3).Select(c => ews.Cells[6, c].StyleName));
                Assert.All(Enumerable.Range(1, 3), c => Assert.Null(ews.Cells[6, c].Value));
            }
        }
    }
}
