/*
 * Builds formatted Excel report cells with EPPlus: AddStyles registers a set of named styles on a
 * package, and the other static helpers write headers, titles, borders, fills, an image and typed
 * values into a worksheet. The typed-value helpers share one flow. A null parent, or a null value
 * (and NaN for numbers), counts as missing. The helper then assigns a named style by name and
 * either writes the value or leaves the cell empty. In most value helpers the mScopeLegend
 * argument picks the fill: None keeps white cells, Captive gives green, any other legend gives
 * yellow, and missing data under a legend turns red. Because cells point at styles only by name,
 * AddStyles must run on the same package before any helper assigns a StyleName, and the
 * legend-based AddRate overloads then lay a per-cell number format over the style.
 */
using mScope.Core.Response;
using mScope.Process.Reports;
using NLog;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using System.Web.Hosting;
using MARSE.Core;

namespace mScope.Process.Excel
{
    /// <summary>
    /// Holds only static members, so callers use it without an instance. Every method writes
    /// straight into the worksheet or package it is given, and GetTrueColumnWidth is the only one
    /// that returns a value.
    /// </summary>
    public class ExcelHelper
    {
        /// <summary>
        /// A single NLog logger shared by all methods of the class, created once when the class is
        /// first used and named after the class.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Registers every named style that the helpers below assign through StyleName. It must run
        /// on the package before any of them, because those helpers look styles up by name only.
        /// Every bordered style uses black hairline borders on all four sides, so cells in a grid
        /// keep the same outline whatever their fill.
        /// </summary>
        public static void AddStyles(ExcelPackage excel)
        {
            // Red fill with white text marks a value missing where a legend is expected. The
            // helpers below use it for null or NaN input whenever the legend is not None.
            var style = excel.Workbook.Styles.CreateNamedStyle(StyleNames.RedStyle.ToString());
            // RedStyle sets no number format and no alignment, so a value written under it shows
            // in General format with Excel's default alignment. When a currency helper writes 0
            // for a missing value under RedStyle, it therefore shows as a plain 0 without a dollar
            // sign.
            style.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style.Style.Fill.BackgroundColor.SetColor(Color.Red);
            style.Style.Font.Color.SetColor(Color.White);
            style.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style.Style.Border.Top.Color.SetColor(Color.Black);
            style.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style.Style.Border.Left.Color.SetColor(Color.Black);
            style.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style.Style.Border.Right.Color.SetColor(Color.Black);
            style.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style.Style.Border.Bottom.Color.SetColor(Color.Black);

            // YellowStyle has the same hairline box as RedStyle but a yellow fill with black text.
            // Like RedStyle it has no number format or alignment, so values under it show in
            // General format.
            var style1 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.YellowStyle.ToString());
            style1.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style1.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            style1.Style.Font.Color.SetColor(Color.Black);
            style1.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style1.Style.Border.Top.Color.SetColor(Color.Black);
            style1.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style1.Style.Border.Left.Color.SetColor(Color.Black);
            style1.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style1.Style.Border.Right.Color.SetColor(Color.Black);
            style1.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style1.Style.Border.Bottom.Color.SetColor(Color.Black);

            // The three TextAlignmentCenter styles differ only in their colours: white fill with
            // black text, yellow with black, and green with white. None of them has a number
            // format. AddText picks one of them whenever its alignment argument is anything other
            // than Right.
            var style2 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.TextAlignmentCenterWhiteStyle.ToString());
            style2.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style2.Style.Fill.BackgroundColor.SetColor(Color.White);
            style2.Style.Font.Color.SetColor(Color.Black);
            style2.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            style2.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style2.Style.Border.Top.Color.SetColor(Color.Black);
            style2.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style2.Style.Border.Left.Color.SetColor(Color.Black);
            style2.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style2.Style.Border.Right.Color.SetColor(Color.Black);
            style2.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style2.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style3 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.TextAlignmentCenterYellowStyle.ToString());
            style3.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style3.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            style3.Style.Font.Color.SetColor(Color.Black);
            style3.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            style3.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style3.Style.Border.Top.Color.SetColor(Color.Black);
            style3.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style3.Style.Border.Left.Color.SetColor(Color.Black);
            style3.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style3.Style.Border.Right.Color.SetColor(Color.Black);
            style3.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style3.Style.Border.Bottom.Color.SetColor(Color.Black);

            // In these styles, green and red fills get white text, while yellow and white fills
            // get black text, so the text stays readable on each fill.
            var style4 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.TextAlignmentCenterGreenStyle.ToString());
            style4.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style4.Style.Fill.BackgroundColor.SetColor(Color.Green);
            style4.Style.Font.Color.SetColor(Color.White);
            style4.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            style4.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style4.Style.Border.Top.Color.SetColor(Color.Black);
            style4.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style4.Style.Border.Left.Color.SetColor(Color.Black);
            style4.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style4.Style.Border.Right.Color.SetColor(Color.Black);
            style4.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style4.Style.Border.Bottom.Color.SetColor(Color.Black);

            // The four Rate styles are right-aligned and have no number format of their own. The
            // legend-based AddRate overloads set the cell's format after assigning one of them,
            // and AddText writes strings under them, so what these styles add is the right
            // alignment, the fill and the box.
            var style5 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.RateWhiteStyle.ToString());
            style5.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style5.Style.Fill.BackgroundColor.SetColor(Color.White);
            style5.Style.Font.Color.SetColor(Color.Black);
            style5.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style5.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style5.Style.Border.Top.Color.SetColor(Color.Black);
            style5.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style5.Style.Border.Left.Color.SetColor(Color.Black);
            style5.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style5.Style.Border.Right.Color.SetColor(Color.Black);
            style5.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style5.Style.Border.Bottom.Color.SetColor(Color.Black);

            // RateRedStyle has the same layout as the other Rate styles, with a red fill and white
            // text. Unlike RedStyle, it right-aligns the cell.
            var style6 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.RateRedStyle.ToString());
            style6.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style6.Style.Fill.BackgroundColor.SetColor(Color.Red);
            style6.Style.Font.Color.SetColor(Color.White);
            style6.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style6.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style6.Style.Border.Top.Color.SetColor(Color.Black);
            style6.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style6.Style.Border.Left.Color.SetColor(Color.Black);
            style6.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style6.Style.Border.Right.Color.SetColor(Color.Black);
            style6.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style6.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style7 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.RateYellowStyle.ToString());
            style7.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style7.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            style7.Style.Font.Color.SetColor(Color.Black);
            style7.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style7.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style7.Style.Border.Top.Color.SetColor(Color.Black);
            style7.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style7.Style.Border.Left.Color.SetColor(Color.Black);
            style7.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style7.Style.Border.Right.Color.SetColor(Color.Black);
            style7.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style7.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style8 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.RateGreenStyle.ToString());
            style8.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style8.Style.Fill.BackgroundColor.SetColor(Color.Green);
            style8.Style.Font.Color.SetColor(Color.White);
            style8.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style8.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style8.Style.Border.Top.Color.SetColor(Color.Black);
            style8.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style8.Style.Border.Left.Color.SetColor(Color.Black);
            style8.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style8.Style.Border.Right.Color.SetColor(Color.Black);
            style8.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style8.Style.Border.Bottom.Color.SetColor(Color.Black);

            // The three PVI styles share the number format described below and differ only in fill
            // and font colour. AddPVIIfExistWithColor chooses among them by legend.
            var style9 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PVIIfExistWhiteStyle.ToString());
            style9.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style9.Style.Fill.BackgroundColor.SetColor(Color.White);
            style9.Style.Font.Color.SetColor(Color.Black);
            // The "%" is not part of this format, so values show as plain numbers with thousands
            // separators and two decimals, for example 1234.5 shows as "1,234.50".
            style9.Style.Numberformat.Format = "#,##0.00;-#,##0.00";
            style9.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style9.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style9.Style.Border.Top.Color.SetColor(Color.Black);
            style9.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style9.Style.Border.Left.Color.SetColor(Color.Black);
            style9.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style9.Style.Border.Right.Color.SetColor(Color.Black);
            style9.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style9.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style10 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PVIIfExistYellowStyle.ToString());
            style10.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style10.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            style10.Style.Font.Color.SetColor(Color.Black);
            style10.Style.Numberformat.Format = "#,##0.00;-#,##0.00";
            style10.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style10.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style10.Style.Border.Top.Color.SetColor(Color.Black);
            style10.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style10.Style.Border.Left.Color.SetColor(Color.Black);
            style10.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style10.Style.Border.Right.Color.SetColor(Color.Black);
            style10.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style10.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style11 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PVIIfExistGreenStyle.ToString());
            style11.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style11.Style.Fill.BackgroundColor.SetColor(Color.Green);
            style11.Style.Font.Color.SetColor(Color.White);
            style11.Style.Numberformat.Format = "#,##0.00;-#,##0.00";
            style11.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style11.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style11.Style.Border.Top.Color.SetColor(Color.Black);
            style11.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style11.Style.Border.Left.Color.SetColor(Color.Black);
            style11.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style11.Style.Border.Right.Color.SetColor(Color.Black);
            style11.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style11.Style.Border.Bottom.Color.SetColor(Color.Black);

            // The three ResidualIfExistWithColor dollar styles share one currency format. They
            // serve AddCurrency, AddCurrencyWithGradient's zero and missing cases, and the amount
            // branch of AddResidualIfExistWithColor. For example, a positive 15000 shows as
            // "$15,000.00".
            var style12 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualIfExistWithColorWhiteStyleDollar.ToString());
            style12.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style12.Style.Fill.BackgroundColor.SetColor(Color.White);
            style12.Style.Font.Color.SetColor(Color.Black);
            // The dollar sign is a quoted literal placed before the minus sign, so a negative
            // value shows as "$-12.50" rather than "-$12.50".
            style12.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style12.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style12.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style12.Style.Border.Top.Color.SetColor(Color.Black);
            style12.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style12.Style.Border.Left.Color.SetColor(Color.Black);
            style12.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style12.Style.Border.Right.Color.SetColor(Color.Black);
            style12.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style12.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style13 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualIfExistWithColorYellowStyleDollar.ToString());
            style13.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style13.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            style13.Style.Font.Color.SetColor(Color.Black);
            style13.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style13.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style13.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style13.Style.Border.Top.Color.SetColor(Color.Black);
            style13.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style13.Style.Border.Left.Color.SetColor(Color.Black);
            style13.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style13.Style.Border.Right.Color.SetColor(Color.Black);
            style13.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style13.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style14 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualIfExistWithColorGreenStyleDollar.ToString());
            style14.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style14.Style.Fill.BackgroundColor.SetColor(Color.Green);
            style14.Style.Font.Color.SetColor(Color.White);
            style14.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style14.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style14.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style14.Style.Border.Top.Color.SetColor(Color.Black);
            style14.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style14.Style.Border.Left.Color.SetColor(Color.Black);
            style14.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style14.Style.Border.Right.Color.SetColor(Color.Black);
            style14.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style14.Style.Border.Bottom.Color.SetColor(Color.Black);

            // The two Percent styles show whole percentages. A value of 57.6 shows as "58%",
            // because "#" allows no decimal places and the display rounds.
            var style15 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PercentRedStyle.ToString());
            style15.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style15.Style.Fill.BackgroundColor.SetColor(Color.Red);
            style15.Style.Font.Color.SetColor(Color.White);
            // The "%" here is a quoted literal, so the value is not multiplied by 100: a stored 12
            // shows as "12%". With only two sections, zero uses the first section, and "#" prints
            // no digit for zero.
            style15.Style.Numberformat.Format = "#\"%\";-#\"%\"";
            style15.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style15.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style15.Style.Border.Top.Color.SetColor(Color.Black);
            style15.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style15.Style.Border.Left.Color.SetColor(Color.Black);
            style15.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style15.Style.Border.Right.Color.SetColor(Color.Black);
            style15.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style15.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style16 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PercentWhiteStyle.ToString());
            style16.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style16.Style.Fill.BackgroundColor.SetColor(Color.White);
            style16.Style.Font.Color.SetColor(Color.Black);
            style16.Style.Numberformat.Format = "#\"%\";-#\"%\"";
            style16.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style16.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style16.Style.Border.Top.Color.SetColor(Color.Black);
            style16.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style16.Style.Border.Left.Color.SetColor(Color.Black);
            style16.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style16.Style.Border.Right.Color.SetColor(Color.Black);
            style16.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style16.Style.Border.Bottom.Color.SetColor(Color.Black);

            // The four PercentСentesimal styles show two decimals with thousands separators and a
            // literal "%" that does not scale the value. So 1234.5 shows as "1,234.50%" and 12.5
            // shows as "12.50%". AddPercent picks the green, yellow or white one by legend.
            var style17 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PercentСentesimalRedStyle.ToString());
            style17.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style17.Style.Fill.BackgroundColor.SetColor(Color.Red);
            style17.Style.Font.Color.SetColor(Color.White);
            style17.Style.Numberformat.Format = "#,##0.00\"%\";-#,##0.00\"%\"";
            style17.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style17.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style17.Style.Border.Top.Color.SetColor(Color.Black);
            style17.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style17.Style.Border.Left.Color.SetColor(Color.Black);
            style17.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style17.Style.Border.Right.Color.SetColor(Color.Black);
            style17.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style17.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style18 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PercentСentesimalWhiteStyle.ToString());
            style18.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style18.Style.Fill.BackgroundColor.SetColor(Color.White);
            style18.Style.Font.Color.SetColor(Color.Black);
            style18.Style.Numberformat.Format = "#,##0.00\"%\";-#,##0.00\"%\"";
            style18.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style18.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style18.Style.Border.Top.Color.SetColor(Color.Black);
            style18.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style18.Style.Border.Left.Color.SetColor(Color.Black);
            style18.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style18.Style.Border.Right.Color.SetColor(Color.Black);
            style18.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style18.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style19 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PercentСentesimalYellowStyle.ToString());
            style19.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style19.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            style19.Style.Font.Color.SetColor(Color.Black);
            style19.Style.Numberformat.Format = "#,##0.00\"%\";-#,##0.00\"%\"";
            style19.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style19.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style19.Style.Border.Top.Color.SetColor(Color.Black);
            style19.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style19.Style.Border.Left.Color.SetColor(Color.Black);
            style19.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style19.Style.Border.Right.Color.SetColor(Color.Black);
            style19.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style19.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style20 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.PercentСentesimalGreenStyle.ToString());
            style20.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style20.Style.Fill.BackgroundColor.SetColor(Color.Green);
            style20.Style.Font.Color.SetColor(Color.White);
            style20.Style.Numberformat.Format = "#,##0.00\"%\";-#,##0.00\"%\"";
            style20.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style20.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style20.Style.Border.Top.Color.SetColor(Color.Black);
            style20.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style20.Style.Border.Left.Color.SetColor(Color.Black);
            style20.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style20.Style.Border.Right.Color.SetColor(Color.Black);
            style20.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style20.Style.Border.Bottom.Color.SetColor(Color.Black);

            // The integer residual percent styles back the below-100 branch of
            // AddResidualIfExistWithColor when the value is whole or rounding is on. Under them,
            // 57.5 shows as "58%", because the display rounds to a whole number.
            var style21 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualIfExistWithColorWhiteStylePercent.ToString());
            style21.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style21.Style.Fill.BackgroundColor.SetColor(Color.White);
            style21.Style.Font.Color.SetColor(Color.Black);
            // The third section applies to zero, so a zero residual shows as "0%" in the white
            // variant. The yellow and green variants below have only two sections.
            style21.Style.Numberformat.Format = "#\"%\";-#\"%\";0\"%\"";
            style21.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style21.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style21.Style.Border.Top.Color.SetColor(Color.Black);
            style21.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style21.Style.Border.Left.Color.SetColor(Color.Black);
            style21.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style21.Style.Border.Right.Color.SetColor(Color.Black);
            style21.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style21.Style.Border.Bottom.Color.SetColor(Color.Black);

            // With only a positive and a negative section, a zero under this yellow style, or the
            // green one below, shows as a bare "%". Only the white style above shows "0%" for
            // zero. So a zero residual with a Captive legend shows as "%" on green.
            var style22 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualIfExistWithColorYellowStylePercent.ToString());
            style22.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style22.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            style22.Style.Font.Color.SetColor(Color.Black);
            style22.Style.Numberformat.Format = "#\"%\";-#\"%\"";
            style22.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style22.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style22.Style.Border.Top.Color.SetColor(Color.Black);
            style22.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style22.Style.Border.Left.Color.SetColor(Color.Black);
            style22.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style22.Style.Border.Right.Color.SetColor(Color.Black);
            style22.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style22.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style23 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualIfExistWithColorGreenStylePercent.ToString());
            style23.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style23.Style.Fill.BackgroundColor.SetColor(Color.Green);
            style23.Style.Font.Color.SetColor(Color.White);
            style23.Style.Numberformat.Format = "#\"%\";-#\"%\"";
            style23.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style23.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style23.Style.Border.Top.Color.SetColor(Color.Black);
            style23.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style23.Style.Border.Left.Color.SetColor(Color.Black);
            style23.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style23.Style.Border.Right.Color.SetColor(Color.Black);
            style23.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style23.Style.Border.Bottom.Color.SetColor(Color.Black);

            // AddResidualIfExistWithColor picks the NotRoundTo styles only for fractional values
            // below 100 with rounding off. A leading "#" prints no digit before the decimal point,
            // so 0.25 shows as ".25%", and 1.23456 shows as "1.2346%". A whole value such as 58
            // would show as "58.%" here. That method routes whole values to the integer styles, so
            // this form does not appear through it.
            var style24 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualNotRoundToIfExistWithColorWhiteStylePercent.ToString());
            style24.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style24.Style.Fill.BackgroundColor.SetColor(Color.White);
            style24.Style.Font.Color.SetColor(Color.Black);
            // The "#.####" pattern shows up to four decimals and drops trailing zeros: 57.125
            // shows as "57.125%". The zero section shows "0.0000%".
            style24.Style.Numberformat.Format = "#.####\"%\";-#.####\"%\";0.0000\"%\"";
            style24.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style24.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style24.Style.Border.Top.Color.SetColor(Color.Black);
            style24.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style24.Style.Border.Left.Color.SetColor(Color.Black);
            style24.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style24.Style.Border.Right.Color.SetColor(Color.Black);
            style24.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style24.Style.Border.Bottom.Color.SetColor(Color.Black);

            // These two have no zero section. A zero never reaches them from
            // AddResidualIfExistWithColor, because zero counts as whole and takes the integer
            // styles.
            var style25 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualNotRoundToIfExistWithColorYellowStylePercent.ToString());
            style25.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style25.Style.Fill.BackgroundColor.SetColor(Color.Yellow);
            style25.Style.Font.Color.SetColor(Color.Black);
            style25.Style.Numberformat.Format = "#.####\"%\";-#.####\"%\"";
            style25.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style25.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style25.Style.Border.Top.Color.SetColor(Color.Black);
            style25.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style25.Style.Border.Left.Color.SetColor(Color.Black);
            style25.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style25.Style.Border.Right.Color.SetColor(Color.Black);
            style25.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style25.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style26 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.ResidualNotRoundToIfExistWithColorGreenStylePercent.ToString());
            style26.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style26.Style.Fill.BackgroundColor.SetColor(Color.Green);
            style26.Style.Font.Color.SetColor(Color.White);
            style26.Style.Numberformat.Format = "#.####\"%\";-#.####\"%\"";
            style26.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            style26.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style26.Style.Border.Top.Color.SetColor(Color.Black);
            style26.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style26.Style.Border.Left.Color.SetColor(Color.Black);
            style26.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style26.Style.Border.Right.Color.SetColor(Color.Black);
            style26.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style26.Style.Border.Bottom.Color.SetColor(Color.Black);

            // LightSkyBlueStyle sets only a solid fill and black text, with no borders, number
            // format or alignment. Cells that use it get no hairline box from the style.
            var style27 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.LightSkyBlueStyle.ToString());
            style27.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style27.Style.Fill.BackgroundColor.SetColor(Color.LightSkyBlue);
            style27.Style.Font.Color.SetColor(Color.Black);

            // In this class WhiteStyle is assigned only to missing-data cells that are left
            // without a value. It is not used for missing currency cells under the legend
            // overloads, which take the white dollar style instead. Since no value is written
            // under it, its lack of a number format never shows.
            var style28 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.WhiteStyle.ToString());
            style28.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style28.Style.Fill.BackgroundColor.SetColor(Color.White);
            style28.Style.Font.Color.SetColor(Color.Black);
            style28.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style28.Style.Border.Top.Color.SetColor(Color.Black);
            style28.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style28.Style.Border.Left.Color.SetColor(Color.Black);
            style28.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style28.Style.Border.Right.Color.SetColor(Color.Black);
            style28.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style28.Style.Border.Bottom.Color.SetColor(Color.Black);

            // GreenStyle mirrors RedStyle and YellowStyle, with a green fill, white text, the
            // hairline box and no number format.
            var style29 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.GreenStyle.ToString());
            style29.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style29.Style.Fill.BackgroundColor.SetColor(Color.Green);
            style29.Style.Font.Color.SetColor(Color.White);
            style29.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style29.Style.Border.Top.Color.SetColor(Color.Black);
            style29.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style29.Style.Border.Left.Color.SetColor(Color.Black);
            style29.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style29.Style.Border.Right.Color.SetColor(Color.Black);
            style29.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style29.Style.Border.Bottom.Color.SetColor(Color.Black);

            // HeaderStyle sets only bold and centred text, with no fill or border. AddHeader
            // applies the same two settings straight to the cells rather than through this name.
            var style30 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.HeaderStyle.ToString());
            style30.Style.Font.Bold = true;
            style30.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // This style is registered with no settings of its own.
            excel.Workbook.Styles.CreateNamedStyle(StyleNames.CustomBorderStyle.ToString());

            // The numbers in these style names are the RGB components of the fill. AddCustomColor
            // recognises 189,215,238 and 198,224,180 as light fills that need black text.
            var style32 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.Color189_215_238Style.ToString());
            // The three RGB-named styles here carry the dollar format on a light fill with black
            // text, so 2500 shows as "$2,500.00" on the coloured background.
            style32.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style32.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style32.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(189, 215, 238));
            style32.Style.Font.Color.SetColor(Color.Black);
            style32.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style32.Style.Border.Top.Color.SetColor(Color.Black);
            style32.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style32.Style.Border.Left.Color.SetColor(Color.Black);
            style32.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style32.Style.Border.Right.Color.SetColor(Color.Black);
            style32.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style32.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style33 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.Color198_224_180Style.ToString());
            style33.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style33.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style33.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(198, 224, 180));
            style33.Style.Font.Color.SetColor(Color.Black);
            style33.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style33.Style.Border.Top.Color.SetColor(Color.Black);
            style33.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style33.Style.Border.Left.Color.SetColor(Color.Black);
            style33.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style33.Style.Border.Right.Color.SetColor(Color.Black);
            style33.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style33.Style.Border.Bottom.Color.SetColor(Color.Black);

            // 255,242,204 is also in AddCustomColor's black-text list. This style sets its own
            // black font, so that list plays no part here.
            var style34 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.Color255_242_204Style.ToString());
            style34.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style34.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style34.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(255, 242, 204));
            style34.Style.Font.Color.SetColor(Color.Black);
            style34.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style34.Style.Border.Top.Color.SetColor(Color.Black);
            style34.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style34.Style.Border.Left.Color.SetColor(Color.Black);
            style34.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style34.Style.Border.Right.Color.SetColor(Color.Black);
            style34.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style34.Style.Border.Bottom.Color.SetColor(Color.Black);

            // The two Dollar styles use the same currency format as the residual dollar styles.
            // The red one has white text and the white one has black text, so -40 shows as
            // "$-40.00" in either.
            var style35 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.DollarRedStyle.ToString());
            style35.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style35.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style35.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
            style35.Style.Font.Color.SetColor(Color.White);
            style35.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style35.Style.Border.Top.Color.SetColor(Color.Black);
            style35.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style35.Style.Border.Left.Color.SetColor(Color.Black);
            style35.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style35.Style.Border.Right.Color.SetColor(Color.Black);
            style35.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style35.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style36 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.DollarWhiteStyle.ToString());
            style36.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style36.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style36.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.White);
            style36.Style.Font.Color.SetColor(Color.Black);
            style36.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style36.Style.Border.Top.Color.SetColor(Color.Black);
            style36.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style36.Style.Border.Left.Color.SetColor(Color.Black);
            style36.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style36.Style.Border.Right.Color.SetColor(Color.Black);
            style36.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style36.Style.Border.Bottom.Color.SetColor(Color.Black);

            // This fill uses the same RGB as the end colour of GradientStyle251_110_107 below,
            // with black text and the dollar format.
            var style37 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.Color251_110_107Style.ToString());
            style37.Style.Fill.PatternType = ExcelFillStyle.Solid;
            style37.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style37.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(251, 110, 107));
            style37.Style.Font.Color.SetColor(Color.Black);
            style37.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style37.Style.Border.Top.Color.SetColor(Color.Black);
            style37.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style37.Style.Border.Left.Color.SetColor(Color.Black);
            style37.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style37.Style.Border.Right.Color.SetColor(Color.Black);
            style37.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style37.Style.Border.Bottom.Color.SetColor(Color.Black);

            var style38 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.GradientStyle100_179_21.ToString());
            // Top and Bottom at 0.01 set the gradient stops of a white-to-colour fill. This style
            // sets no pattern type, unlike the solid styles.
            style38.Style.Fill.Gradient.Top = 0.01;
            style38.Style.Fill.Gradient.Bottom = 0.01;
            style38.Style.Fill.Gradient.Color1.SetColor(System.Drawing.Color.FromArgb(255, 255, 255));
            // Color1 is the white start of the gradient and Color2 the green end. The dollar
            // format and black text match the flat dollar styles, so amounts read the same way
            // across both kinds.
            style38.Style.Fill.Gradient.Color2.SetColor(System.Drawing.Color.FromArgb(100, 179, 21));
            style38.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style38.Style.Font.Color.SetColor(Color.Black);
            style38.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style38.Style.Border.Top.Color.SetColor(Color.Black);
            style38.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style38.Style.Border.Left.Color.SetColor(Color.Black);
            style38.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style38.Style.Border.Right.Color.SetColor(Color.Black);
            style38.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style38.Style.Border.Bottom.Color.SetColor(Color.Black);

            // Apart from its red-tinted end colour, this matches the green gradient above,
            // including the stops, the dollar format and the hairline box. Positive and negative
            // amounts from AddCurrencyWithGradient therefore differ only in colour.
            var style39 = excel.Workbook.Styles.CreateNamedStyle(StyleNames.GradientStyle251_110_107.ToString());
            style39.Style.Fill.Gradient.Top = 0.01;
            style39.Style.Fill.Gradient.Bottom = 0.01;
            style39.Style.Fill.Gradient.Color1.SetColor(System.Drawing.Color.FromArgb(255, 255, 255));
            style39.Style.Fill.Gradient.Color2.SetColor(System.Drawing.Color.FromArgb(251, 110, 107));
            style39.Style.Numberformat.Format = "\"$\"#,##0.00;\"$\"-#,##0.00";
            style39.Style.Font.Color.SetColor(Color.Black);
            style39.Style.Border.Top.Style = ExcelBorderStyle.Hair;
            style39.Style.Border.Top.Color.SetColor(Color.Black);
            style39.Style.Border.Left.Style = ExcelBorderStyle.Hair;
            style39.Style.Border.Left.Color.SetColor(Color.Black);
            style39.Style.Border.Right.Style = ExcelBorderStyle.Hair;
            style39.Style.Border.Right.Color.SetColor(Color.Black);
            style39.Style.Border.Bottom.Style = ExcelBorderStyle.Hair;
            style39.Style.Border.Bottom.Color.SetColor(Color.Black);
        }

        /// <summary>
        /// Writes one bold, centred header row with thin boxed cells starting at startcol. The bold
        /// and centre range covers the header cells, from startcol to startcol + headers.Count - 1.
        /// </summary>
        public static void AddHeader(ExcelWorksheet ews, List<String> headers, int row, int startcol = 1, bool freeze = true, int freezeCol = 0)
        {
            // The range end comes from headers.Count. For example, three headers starting at
            // startcol 2 make the bold, centred range span columns 2 to 4 of the given row.
            ews.Cells[row, startcol, row, startcol + headers.Count - 1].Style.Font.Bold = true;
            ews.Cells[row, startcol, row, startcol + headers.Count - 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            for (int c = 0; c < headers.Count; c++)
            {
                // Each header cell gets its own thin box, so every label has a separate outline
                // rather than one outline around the whole row.
                ews.Cells[row, c + startcol].Style.Border.BorderAround(ExcelBorderStyle.Thin, Color.Black);
                ews.Cells[row, c + startcol].Value = headers[c];
            }

            // Freezing is on by default. Passing freeze false leaves the view unchanged, and
            // freezeCol is then ignored.
            if (freeze)
            {
                // The standard vehicle identity columns (Year through MSRP in this exact order,
                // with whitespace trimmed) always freeze the first seven columns. This overrides
                // any freezeCol the caller passed.
                if (headers != null && headers.Count > 6 &&
                                        headers[0].Trim().Equals("Year") &&
                                        headers[1].Trim().Equals("Make") &&
                                        headers[2].Trim().Equals("Model") &&
                                        headers[3].Trim().Equals("MsCode") &&
                                        headers[4].Trim().Equals("M.Number") &&
                                        headers[5].Trim().Equals("Trim") &&
                                        headers[6].Trim().Equals("MSRP"))
                {
                    // Seven is the number of identity headers, so scrolling starts at column 8 and
                    // MSRP stays visible. With the header at row 3 this gives FreezePanes(4, 8).
                    // The match is exact and case-sensitive after trimming, so "year" or a
                    // different column order keeps the caller's freezeCol.
                    freezeCol = 7;
                }

                // FreezePanes takes the first scrolling cell, so the rows up to and including the
                // header row stay visible, and so do the first freezeCol columns. With freezeCol
                // 0, only rows are frozen.
                ews.View.FreezePanes(row + 1, freezeCol + 1);
            }
        }

        /// <summary>
        /// The file is loaded from the application's ~/images/ folder through
        /// HostingEnvironment.MapPath, so this needs an ASP.NET hosting context. The text argument
        /// becomes the drawing's name, which must be unique in the sheet. SetSize(100) keeps the
        /// picture at full size.
        /// </summary>
        public static void AddImage(ExcelWorksheet ews, string fileName, string text)
        {
            // fileName is appended to the mapped folder path by plain string concatenation. If the
            // file cannot be found or read as an image, Image.FromFile throws and the exception
            // reaches the caller before any drawing is added.
            using (var img = Image.FromFile(HostingEnvironment.MapPath("~/images/") + fileName))
            {
                // No position is set here, so the picture stays where AddPicture places it unless
                // the caller moves it afterwards.
                ExcelPicture pic = ews.Drawings.AddPicture(text, img);
                pic.SetSize(100);
            }
        }

        /// <summary>
        /// Converts a width in Excel character units to the value to store so the rendered column
        /// shows that many characters. The 7 and 12 factors are pixel steps for widths of at least
        /// one character and below one character. Worked example: width 10 gives numChars =
        /// round((70 - 5) / 7, 2) = 9.29, chars = 0.71, x = round(4.97) / 7 = 0.714, and the result
        /// is about 10.714.
        /// </summary>
        public static double GetTrueColumnWidth(double width)
        {
            // The 1 is only a starting value. Both branches below overwrite it before it is used.
            double numChars = 1;
            if (width >= 1)
            {
                // For widths of one or more, the width becomes whole pixel steps of 7, less 5, and
                // is turned back into characters rounded to two decimals. For width 1: round(7) =
                // 7, (7 - 5) / 7 = 0.2857 rounds to 0.29, then chars = 0.71 and x = round(4.97) /
                // 7 = 5 / 7, so the result is about 1.714.
                numChars = Math.Round((Math.Round(7 * width) - 5) / 7, 2);
            }
            else
            {
                // Below one character a 12-step scale is used. Math.Round rounds halves to even,
                // so for width 0.5 round(2.5) is 2: numChars = (6 - 2) / 12 = 0.33, x =
                // round(2.04) / 12 = 0.1667, and the result is about 0.667.
                numChars = Math.Round((Math.Round(12 * width) - Math.Round(5 * width)) / 12, 2);
            }

            //characters
            double chars = (width - numChars);
            // x snaps the leftover chars to a whole number of pixel steps: sevenths for one
            // character or more, twelfths below one. The padding is therefore always a multiple of
            // the step used by that branch.
            double x = 0;
            if (width >= 1)
            {
                x = Math.Round(7 * chars) / 7;
            }
            else
            {
                // For width 0, both numChars and chars are 0 and x stays 0. The check below then
                // returns 0.
                x = Math.Round(12 * chars) / 12;
            }

            // A zero width gives numChars 0, so the result is 0 and is not padded.
            if (numChars > 0)
            {
                return width + x;
            }
            else
            {
                // Negative widths also end here. Width -1 takes the below-one branch: round(-12) -
                // round(-5) = -7, and -7 / 12 rounds to -0.58, which is not above 0, so the method
                // returns 0 rather than a negative width.
                return 0;
            }

        }

        /// <summary>
        /// The title row is merged from startcol to maxcol, and the text goes in the first cell of
        /// that range. The range must not overlap an existing merge.
        /// </summary>
        public static void AddTitle(ExcelWorksheet ews, String text, int row, int maxcol, int startcol = 1)
        {
            // The range is merged first, and then the value goes into the top-left cell, which is
            // the cell a merged range displays. For example, row 1 with startcol 1 and maxcol 5
            // merges A1:E1.
            ews.Cells[row, startcol, row, maxcol].Merge = true;
            ews.Cells[row, startcol, row, maxcol].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            // BorderAround outlines the block as a whole, so the medium line runs around the
            // merged title and not between its inner cells.
            ews.Cells[row, startcol, row, maxcol].Style.Border.BorderAround(ExcelBorderStyle.Medium, Color.Black);
            ews.Cells[row, startcol].Value = text;
        }

        /// <summary>
        /// This is the same as AddTitle except for a thin outer border instead of a medium one.
        /// </summary>
        public static void AddCustomTitle(ExcelWorksheet ews, String text, int row, int maxcol, int startcol = 1)
        {
            // The steps match AddTitle: merge, centre, outline, then write the text into the
            // top-left cell of the merged range.
            ews.Cells[row, startcol, row, maxcol].Merge = true;
            ews.Cells[row, startcol, row, maxcol].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ews.Cells[row, startcol, row, maxcol].Style.Border.BorderAround(ExcelBorderStyle.Thin, Color.Black);
            ews.Cells[row, startcol].Value = text;
        }

        /// <summary>
        /// Draws a double line around the outside of the rectangle from (startrow, startcol) to
        /// (endrow, endcol), leaving the inner cell borders untouched. For example, rows 2 to 5
        /// with columns 1 to 3 outline A2:C5 as one block.
        /// </summary>
        public static void AddCustomBorder(ExcelWorksheet ews, int startrow, int endrow, int startcol, int endcol)
        {
            ews.Cells[startrow, startcol, endrow, endcol].Style.Border.BorderAround(ExcelBorderStyle.Double, Color.Black);
        }

        /// <summary>
        /// Fills a whole rectangle with one colour and picks the text colour from a fixed list of
        /// light colours. In System.Drawing, Color equality compares how a colour was created as
        /// well as its ARGB value. So callers must pass Color.Yellow or Color.LightSkyBlue
        /// themselves, because Color.FromArgb(255, 255, 0) does not match Color.Yellow and would
        /// get white text.
        /// </summary>
        public static void AddCustomColor(ExcelWorksheet ews, int startrow, int endrow, int startcol, int endcol, Color color)
        {
            // Light fills get black text and all other colours get white text, so the text stays
            // readable. A new light fill must be added to this list, or its text will be white.
            var fcl = color == Color.Yellow || color == Color.LightSkyBlue || color == Color.FromArgb(195, 222, 227) ||
                      color == Color.FromArgb(184, 186, 230) || color == Color.FromArgb(160, 224, 168) || color == Color.FromArgb(255, 242, 204) || 
                      color == Color.FromArgb(189, 215, 238) || color == Color.FromArgb(198, 224, 180)
                ? Color.Black
                : Color.White;
            // The pattern type must be Solid before a background colour is applied, or the fill
            // does not show.
            ews.Cells[startrow, startcol, endrow, endcol].Style.Fill.PatternType = ExcelFillStyle.Solid;
            // The same colour pair goes to every cell of the range in one assignment, so one call
            // covers blocks of any size, such as rows 2 to 10 across columns 1 to 4.
            ews.Cells[startrow, startcol, endrow, endcol].Style.Fill.BackgroundColor.SetColor(color);
            ews.Cells[startrow, startcol, endrow, endcol].Style.Font.Color.SetColor(fcl);
        }

        /// <summary>
        /// This is like AddHeader without the bold font and without freezing panes. Each cell is
        /// centred and boxed on its own.
        /// </summary>
        public static void AddCustomCell(ExcelWorksheet ews, List<string> headers, int row, int startcol = 1)
        {
            // Cells are written one at a time from startcol, each with its own centring and thin
            // box. A null list throws a NullReferenceException at headers.Count before any cell is
            // written.
            for (int c = 0; c < headers.Count; c++)
            {
                ews.Cells[row, c + startcol].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                ews.Cells[row, c + startcol].Style.Border.BorderAround(ExcelBorderStyle.Thin, Color.Black);
                ews.Cells[row, c + startcol].Value = headers[c];
            }
        }

        /// <summary>
        /// When no font colour is given, the text is black.
        /// </summary>
        public static void AddColor(ExcelWorksheet ews, int row, int colStart, int colEnd, Color color, Color? fontColor = null)
        {
            // Only one row is coloured, from colStart to colEnd inclusive. For example, row 4 with
            // colStart 2 and colEnd 6 fills B4:F4.
            ews.Cells[row, colStart, row, colEnd].Style.Fill.PatternType = ExcelFillStyle.Solid;
            ews.Cells[row, colStart, row, colEnd].Style.Fill.BackgroundColor.SetColor(color);
            ews.Cells[row, colStart, row, colEnd].Style.Font.Color.SetColor(fontColor ?? Color.Black);
        }

        /// <summary>
        /// Chooses a dollar style for one cell from whether the value is present, whether it is
        /// zero and what its sign is, then writes the value when a parent is given. Worked cases:
        /// 1500 takes GradientStyle251_110_107, -200 takes GradientStyle100_179_21, 0 with a
        /// Captive legend takes the green dollar style, and null with any legend other than None
        /// takes RedStyle.
        /// </summary>
        public static void AddCurrencyWithGradient(ExcelWorksheet ews, object parent, double? value, int row, int col, mScopeLegend legend = mScopeLegend.None)
        {
            // A null parent, a null value or NaN counts as missing. Without a legend, the missing
            // value shows in the plain white dollar style.
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                if (legend == mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = StyleNames.ResidualIfExistWithColorWhiteStyleDollar.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
                }
            }
            else
            {
                // The zero test is exact, so 0.004 is not zero and gets the red-tinted gradient. A
                // value of -0.0 compares equal to 0 and takes this branch.
                if (value.Value == 0)
                {
                    if (legend != mScopeLegend.None)
                    {
                        // Captive selects green and every other legend selects yellow. This is the
                        // only place the legend matters for a present value, because nonzero
                        // amounts take a gradient style whatever the legend is.
                        ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.ResidualIfExistWithColorGreenStyleDollar.ToString() : StyleNames.ResidualIfExistWithColorYellowStyleDollar.ToString();
                    }
                    else
                    {
                        ews.Cells[row, col].StyleName = StyleNames.ResidualIfExistWithColorWhiteStyleDollar.ToString();
                    }
                }
                else
                {
                    // The colours are assigned by sign: a positive amount gets the red-tinted
                    // gradient and a negative amount gets the green one. A zero amount falls back
                    // to the flat legend or white dollar styles.
                    ews.Cells[row, col].StyleName = value.Value > 0 ? StyleNames.GradientStyle251_110_107.ToString() : StyleNames.GradientStyle100_179_21.ToString();
                }
            }

            // When parent is set but value is null or NaN, the cell is still written.
            // GetValueOrDefault writes 0 for null and keeps NaN as NaN, while the style above
            // still marks the value as missing. When parent is null, the cell keeps no value.
            if (parent != null)
            {
                ews.Cells[row, col].Value = value.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Missing values are handled as in AddCurrencyWithGradient. A present value of any sign or
        /// size gets a flat dollar style chosen by legend alone: green for Captive, yellow for any
        /// other legend, white for None. For example, -75 with a Captive legend shows as "$-75.00"
        /// in white text on green.
        /// </summary>
        public static void AddCurrency(ExcelWorksheet ews, object parent, double? value, int row, int col, mScopeLegend legend = mScopeLegend.None)
        {
            // Missing data is either a null parent, or a null or NaN value. With a legend this is
            // shown red, and without a legend it is shown as an empty white dollar cell.
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                if (legend == mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = StyleNames.ResidualIfExistWithColorWhiteStyleDollar.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
                }
            }
            else
            {
                if (legend != mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.ResidualIfExistWithColorGreenStyleDollar.ToString() : StyleNames.ResidualIfExistWithColorYellowStyleDollar.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.ResidualIfExistWithColorWhiteStyleDollar.ToString();
                }
            }

            // As in the gradient variant, a non-null parent always writes a value, so a missing
            // value is written as 0 (or NaN) under a missing-value style.
            if (parent != null)
            {
                ews.Cells[row, col].Value = value.GetValueOrDefault();
            }
        }

        /// <summary>
        /// In this overload the caller picks the style, and a missing value leaves the cell empty
        /// under WhiteStyle.
        /// </summary>
        public static void AddCurrency(ExcelWorksheet ews, object parent, double? value, int row, int col, StyleNames styleName)
        {
            // styleName must be one that AddStyles registered on the package, because the cell
            // refers to it only by name. Missing data writes no value, so the cell stays empty. A
            // present value is stored as the raw double and shown with that style's own format.
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                ews.Cells[row, col].StyleName = StyleNames.WhiteStyle.ToString();
            }
            else
            {
                ews.Cells[row, col].StyleName = styleName.ToString();
                ews.Cells[row, col].Value = value.Value;
            }
        }

        /// <summary>
        /// In this non-nullable overload the parent is not used, and the value is always written.
        /// </summary>
        public static void AddCurrency(ExcelWorksheet ews, object parent, double value, int row, int col, mScopeLegend legend = mScopeLegend.None)
        {
            // A call with a plain double binds to this overload rather than the nullable one, so
            // none of the missing-value checks apply. NaN and infinities are written as they are,
            // under a legend style chosen as in the nullable overload.
            if (legend != mScopeLegend.None)
            {
                ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.ResidualIfExistWithColorGreenStyleDollar.ToString() : StyleNames.ResidualIfExistWithColorYellowStyleDollar.ToString();
            }
            else
            {
                ews.Cells[row, col].StyleName = StyleNames.ResidualIfExistWithColorWhiteStyleDollar.ToString();
            }
            
            ews.Cells[row, col].Value = value;
        }

        /// <summary>
        /// Unlike the currency helpers, this writes no value when data is missing, so the cell
        /// stays blank. The stored number must already be in percent units, because the styles add
        /// a literal "%".
        /// </summary>
        public static void AddPercent(ExcelWorksheet ews, object parent, double? value, int row, int col, mScopeLegend legend = mScopeLegend.None)
        {
            // NaN counts as missing here, as in the currency helpers. Missing cells get WhiteStyle
            // without a legend and RedStyle with one.
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                if (legend == mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = StyleNames.WhiteStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
                }
            }
            else
            {
                if (legend != mScopeLegend.None)
                {
                    // Captive selects green and any other legend selects yellow. All three
                    // PercentСentesimal choices show two decimals, so 7.5 shows as "7.50%".
                    ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.PercentСentesimalGreenStyle.ToString() : StyleNames.PercentСentesimalYellowStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.PercentСentesimalWhiteStyle.ToString();
                }

                // The raw double is stored, so the cell keeps full precision and only the display
                // is rounded to two decimals.
                ews.Cells[row, col].Value = value.Value;
            }
        }

        public static void AddPercent(ExcelWorksheet ews, object parent, double? value, int row, int col, StyleNames styleName)
        {
            // This works like the StyleNames overload of AddCurrency. Missing data leaves an empty
            // WhiteStyle cell. A present value is stored as the raw double under the caller's
            // style, so that style alone decides whether a "%" appears and how many decimals show.
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                ews.Cells[row, col].StyleName = StyleNames.WhiteStyle.ToString();
            }
            else
            {
                ews.Cells[row, col].StyleName = styleName.ToString();
                ews.Cells[row, col].Value = value.Value;
            }
        }

        /// <summary>
        /// Any alignment other than Right selects the TextAlignmentCenter styles, which are all
        /// centred. The hint becomes a cell note authored as "mDesking".
        /// </summary>
        public static void AddText(ExcelWorksheet ews, object parent, string value, int row, int col, mScopeLegend legend = mScopeLegend.None, ExcelHorizontalAlignment alignment = ExcelHorizontalAlignment.Right, string hint = null)
        {
            // Only a null value counts as missing. An empty string is written and styled as
            // present.
            if (parent == null || value == null)
            {
                if (legend == mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = StyleNames.WhiteStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
                }
            }
            else
            {
                // The alignment argument is never applied to the cell directly. It only decides
                // which family of named styles is used: the right-aligned Rate styles or the
                // centred TextAlignmentCenter styles.
                if (alignment == ExcelHorizontalAlignment.Right)
                {
                    if (legend != mScopeLegend.None)
                    {
                        ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.RateGreenStyle.ToString() : StyleNames.RateYellowStyle.ToString();
                    }
                    else
                    {
                        ews.Cells[row, col].StyleName = StyleNames.RateWhiteStyle.ToString();
                    }
                }
                else
                {
                    if (legend != mScopeLegend.None)
                    {
                        ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.TextAlignmentCenterGreenStyle.ToString() : StyleNames.TextAlignmentCenterYellowStyle.ToString();
                    }
                    else
                    {
                        ews.Cells[row, col].StyleName = StyleNames.TextAlignmentCenterWhiteStyle.ToString();
                    }
                }

                // The value is stored as a string even when it looks like a number, so Excel keeps
                // it as text and no number format applies to it.
                ews.Cells[row, col].Value = value;

                // A note is added only for a present value. A missing value gets no note even when
                // a hint is passed.
                if (hint != null)
                {
                    ews.Cells[row, col].AddComment(hint, "mDesking");
                }
            }
        }

        /// <summary>
        /// Writes one residual as either a percentage or an amount, depending on its size.
        /// Percentages use integer or four-decimal styles, chosen by whether the value is whole and
        /// whether rounding is wanted. Worked cases with no legend: 58 gives "58%", 57.5 with
        /// rounding on gives "58%", 57.5 with rounding off gives "57.5%", and 15000 gives
        /// "$15,000.00".
        /// </summary>
        public static void AddResidualIfExistWithColor(ExcelWorksheet ews, object parent, double? value, int row, int col, bool residualRoundToInteger = true, mScopeLegend legend = mScopeLegend.None)
        {
            // These are the defaults and they are used when value is null or NaN. The cell then
            // takes WhiteStyle or RedStyle below and ignores these names.
            var gstyle = StyleNames.ResidualIfExistWithColorGreenStylePercent.ToString();
            var ystyle = StyleNames.ResidualIfExistWithColorYellowStylePercent.ToString();
            var wstyle = StyleNames.ResidualIfExistWithColorWhiteStylePercent.ToString();

            // Whole numbers keep the integer percent styles even when residualRoundToInteger is
            // false. Only fractional values switch to the four-decimal styles when rounding is
            // off, so 57.5 shows as "57.5%" rather than a rounded integer. With rounding on,
            // fractional values keep the integer styles, and those styles round on display.
            if (value.HasValue && !double.IsNaN(value.Value) && (value.Value % 1) == 0)
            {
                // value % 1 is zero for whole numbers of either sign, so -3 also takes these
                // integer styles. The names set here are the same as the defaults above.
                gstyle = StyleNames.ResidualIfExistWithColorGreenStylePercent.ToString();
                ystyle = StyleNames.ResidualIfExistWithColorYellowStylePercent.ToString();
                wstyle = StyleNames.ResidualIfExistWithColorWhiteStylePercent.ToString();
            }
            else if (residualRoundToInteger == false)
            {
                // A fractional value with rounding off gets these names. For example, 12.3456
                // shows as "12.3456%" and 0.25 shows as ".25%" under the four-decimal format.
                gstyle = StyleNames.ResidualNotRoundToIfExistWithColorGreenStylePercent.ToString();
                ystyle = StyleNames.ResidualNotRoundToIfExistWithColorYellowStylePercent.ToString();
                wstyle = StyleNames.ResidualNotRoundToIfExistWithColorWhiteStylePercent.ToString();
            }

            // The missing-data check comes after the style choice, because only present values use
            // the chosen names.
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                // As in AddPercent, a missing residual gets no value written, only the white or
                // red style.
                if (legend == mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = StyleNames.WhiteStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
                }
            }
            else
            {
                // Values below 100 are treated as percentages and use the percent styles. Values
                // of 100 or more are treated as amounts and use the dollar styles. For example, 58
                // shows as "58%" and 15000 shows as "$15,000.00".
                if (value < 100)
                {
                    // Negative values are also below 100, so -5 takes a percent style and shows as
                    // "-5%" rather than as an amount.
                    if (legend != mScopeLegend.None)
                    {
                        ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? gstyle : ystyle;
                    }
                    else
                    {
                        ews.Cells[row, col].StyleName = wstyle;
                    }

                    // The nullable is stored directly. It has a value in this branch, so the cell
                    // receives the plain double.
                    ews.Cells[row, col].Value = value;
                }
                else
                {
                    if (legend != mScopeLegend.None)
                    {
                        // The integer or four-decimal names chosen above do not apply in this
                        // branch. So 150.5 with rounding off still shows as "$150.50" under a
                        // dollar style.
                        ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.ResidualIfExistWithColorGreenStyleDollar.ToString() : StyleNames.ResidualIfExistWithColorYellowStyleDollar.ToString();
                    }
                    else
                    {
                        ews.Cells[row, col].StyleName = StyleNames.ResidualIfExistWithColorWhiteStyleDollar.ToString();
                    }

                    ews.Cells[row, col].Value = value;
                }
            }
        }

        /// <summary>
        /// Missing values are handled as in AddPercent. A present value takes one of the three PVI
        /// styles by legend (green for Captive, yellow for other legends, white for None) before
        /// the value is written.
        /// </summary>
        public static void AddPVIIfExistWithColor(ExcelWorksheet ews, object parent, double? value, int row, int col, mScopeLegend legend = mScopeLegend.None)
        {
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                if (legend == mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = StyleNames.WhiteStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
                }
            }
            else
            {
                if (legend != mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.PVIIfExistGreenStyle.ToString() : StyleNames.PVIIfExistYellowStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.PVIIfExistWhiteStyle.ToString();
                }

                // The value is written as the result of ReportDataHelper.dbltostr with 2, not as
                // the raw double. How it renders under the style's number format depends on that
                // result.
                ews.Cells[row, col].Value = ReportDataHelper.dbltostr((double)value, 2);
            }
        }

        /// <summary>
        /// Null and NaN are treated as missing here, so no NaN reaches the decimal casts below.
        /// </summary>
        public static void AddRate(ExcelWorksheet ews, object parent, double? value, MarseConstants.CalcTypeEnum calctype, int row, int col, mScopeLegend legend = mScopeLegend.None)
        {
            // Missing data gets WhiteStyle or RedStyle and no value, and the calc type is not
            // consulted in that case.
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                if (legend == mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = StyleNames.WhiteStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
                }
            }
            else
            {
                if (legend != mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.RateGreenStyle.ToString() : StyleNames.RateYellowStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RateWhiteStyle.ToString();
                }

                // The Rate styles carry no number format. So the format set in each case below,
                // after StyleName, is the only format the cell shows.
                switch (calctype)
                {
                    // The calc type alone selects the display: ADO shows two decimals unscaled,
                    // Cap, Moneyfactor and ACQ show as percentages, and every other type shows
                    // five decimals. The format is set on the cell itself, over the number format
                    // of the named style.
                    case MarseConstants.CalcTypeEnum.ADO:
                        // ADO example: 36.456 is stored unscaled and shows as "36.46". Only null
                        // and NaN were filtered above, so the decimal cast throws an
                        // OverflowException for infinities or for values beyond the decimal range.
                        ews.Cells[row, col].Value = (decimal)value.Value;
                        ews.Cells[row, col].Style.Numberformat.Format = "0.00";
                        break;
                    case MarseConstants.CalcTypeEnum.Cap:
                    case MarseConstants.CalcTypeEnum.Moneyfactor:
                    case MarseConstants.CalcTypeEnum.ACQ:
                        // The "0.00%" format multiplies by 100 when it displays, so the stored
                        // percentage number is scaled down first. For example, 5.25 is stored as
                        // 0.0525 and shows as "5.25%". Without the 0.01 the cell would show
                        // "525.00%".
                        ews.Cells[row, col].Value = (decimal)value.Value * 0.01M;
                        ews.Cells[row, col].Style.Numberformat.Format = "0.00%";
                        break;
                    default:
                        // Any other calc type is stored unscaled with five decimals. For example,
                        // 0.00225 shows as "0.00225" and 3.5 shows as "3.50000".
                        ews.Cells[row, col].Value = (decimal)value.Value;
                        ews.Cells[row, col].Style.Numberformat.Format = "0.00000";
                        break;
                }
            }
        }

        /// <summary>
        /// Missing data is shown red here whatever the style, unlike the currency and percent style
        /// overloads, which use white for missing data.
        /// </summary>
        public static void AddRate(ExcelWorksheet ews, object parent, double? value, int row, int col, StyleNames styleName)
        {
            // The value is stored as a decimal with no format set on the cell, so its display
            // comes from styleName's own number format. Under a Rate style, which has none, it
            // shows in General format.
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
            }
            else
            {
                ews.Cells[row, col].StyleName = styleName.ToString();
                ews.Cells[row, col].Value = (decimal)value.Value;
            }
        }

        /// <summary>
        /// Unlike the calc-type overload, this one infers the unit from the value itself instead of
        /// taking it as an argument. Missing-data handling and style choice are otherwise the same.
        /// </summary>
        public static void AddRate(ExcelWorksheet ews, object parent, double? value, int row, int col, mScopeLegend legend = mScopeLegend.None)
        {
            if (parent == null || !value.HasValue || double.IsNaN(value.Value))
            {
                if (legend == mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = StyleNames.WhiteStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RedStyle.ToString();
                }
            }
            else
            {
                if (legend != mScopeLegend.None)
                {
                    ews.Cells[row, col].StyleName = legend == mScopeLegend.Captive ? StyleNames.RateGreenStyle.ToString() : StyleNames.RateYellowStyle.ToString();
                }
                else
                {
                    ews.Cells[row, col].StyleName = StyleNames.RateWhiteStyle.ToString();
                }

                // The magnitude of the value decides its unit. Values below 0.05 are shown as raw
                // factors with five decimals, so 0.00125 shows as "0.00125". Anything else is
                // taken as a percentage number and scaled for the "%" format, so 4.5 becomes 0.045
                // and shows as "4.50%". Changing the threshold moves values between the two
                // displays.
                if (value.Value < 0.05)
                {
                    // Negative rates are below 0.05 too, so -2 stays unscaled and shows as
                    // "-2.00000".
                    ews.Cells[row, col].Value = (decimal)value.Value;
                    ews.Cells[row, col].Style.Numberformat.Format = "0.00000";
                }
                else
                {
                    // A value of exactly 0.05 takes this branch. It becomes 0.0005 and shows as
                    // "0.05%".
                    ews.Cells[row, col].Value = (decimal)value.Value * 0.01M;
                    ews.Cells[row, col].Style.Numberformat.Format = "0.00%";
                }
            }
        }

        /// <summary>
        /// Only this one cell wraps its text. The row height is left as it is.
        /// </summary>
        public static void SetCellWrapText(ExcelWorksheet ews, int rowIndex, int columnIndex)
        {
            // Only the WrapText flag of this cell's style is changed. Its fill, font and number
            // format are left as they were.
            ews.Cells[rowIndex, columnIndex].Style.WrapText = true;
        }
    }
}
