/*
 * Builds an Excel workbook in memory from a report request and returns its bytes, or null when the
 * request lacks process parameters or term data. Execute fetches the report rows once through
 * ReportDataHelper.GetData. It fills a "Report Info" sheet with the request's settings, then calls
 * processTerms, which adds one sheet per term. Each term sheet is built by composeSheet:
 * BuildSummaryHeader decides the columns, composeBody writes one row per tracked vehicle followed
 * by its compared vehicles, and ExcelColumnsTransformation then reorders the columns. The header
 * list and the order in which composeBody writes cells must stay in step, because both apply the
 * same lease and target-acquisition conditions column by column.
 */
using mScope.Core;
using mScope.Core.Response;
using mScope.Process.Reports;
using MARSE.Core;
using NLog;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace mScope.Process.Excel
{
    /// <summary>
    /// Every member is static and the logger is the only field, so calls share no per-report state.
    /// </summary>
    public class composerGroupedMakeModel
    {
        #region Public Methods
        /// <summary>
        /// One logger serves all calls of this class; it receives trace and debug messages as the
        /// build moves through its stages.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Returns the finished .xlsx bytes, or null when the guard below fails. Progress is
        /// reported under request.processId at fixed points from 50 to 95 out of 100.
        /// </summary>
        public static byte[] Execute(mScopeReportRequest request, string reportName)
        {
            // The later steps read processParams and walk mScopeData.Term without their own null
            // checks, so a request missing either one stops here with null. The full request is
            // serialized only at trace level, to help diagnose the rejection.
            if (request?.mScopeRequest?.processParams == null || request?.mScopeData?.Term == null)
            {
                logger.Trace("composerGroupedMakeModel mScopeReportRequest: " + Newtonsoft.Json.JsonConvert.SerializeObject(request));
                logger.Debug("composerGroupedMakeModel Execute returning null");
                return null;
            }

            // Only the Lease scan mode counts as a lease. Every other mode gets the finance-style
            // labels, such as "Lender Fee" instead of "Acquisition Fee".
            bool isLease = request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease;
            logger.Debug($"Execute started");
            SELRIVEX.Redis.DLMTaskManager.TaskProgress(request.processId, 50, 100, "Progress (Building Reports)");

            // The data is fetched once here and passed to every term sheet. processTerms and
            // composeSheet narrow it by term rather than fetching it again.
            var dataReport = ReportDataHelper.GetData(request);
            SELRIVEX.Redis.DLMTaskManager.TaskProgress(request.processId, 54, 100, "Progress (Building Reports)");
            
            logger.Debug($"GetData Done");
            logger.Debug($"bestData Done");

            // The package writes into this stream. The stream is declared outside the package's
            // using block, so its contents can still be read after the package is disposed.
            using (var report = new MemoryStream())
            {
                using (ExcelPackage excel = new ExcelPackage(report))
                {
                    // Styles are added to the package before any sheet is created or written.
                    ExcelHelper.AddStyles(excel);
                    // This sheet is added first, so it comes before all term sheets in tab order.
                    var worksheet = excel.Workbook.Worksheets.Add("Report Info");

                    SELRIVEX.Redis.DLMTaskManager.TaskProgress(request.processId, 60, 100, "Progress (Building Reports)");

                    SELRIVEX.Redis.DLMTaskManager.TaskProgress(request.processId, 65, 100, "Progress (Building Reports)");

                    // Writes the settings summary onto the sheet created just above.
                    composeSheetReportInfo(worksheet, request, isLease);

                    SELRIVEX.Redis.DLMTaskManager.TaskProgress(request.processId, 70, 100, "Progress (Building Reports)");

                    logger.Debug($"composeSheetReportInfo composed");

                    SELRIVEX.Redis.DLMTaskManager.TaskProgress(request.processId, 75, 100, "Progress (Building Reports)");

                    logger.Debug($"composeSheetBestDeal composed");

                    // Adds the term sheets after the info sheet, using the same request, lease
                    // flag and prefetched data.
                    processTerms(excel, request, isLease, dataReport);

                    SELRIVEX.Redis.DLMTaskManager.TaskProgress(request.processId, 90, 100, "Progress (Building Reports)");

                    logger.Debug($"processTerms composed");

                    // Save writes the workbook into the MemoryStream. It has to run inside the
                    // using block, because the package is disposed when the block ends.
                    excel.Save();
                    SELRIVEX.Redis.DLMTaskManager.TaskProgress(request.processId, 95, 100, "Progress (Building Reports)");

                }
                // A full collection and a wait for pending finalizers run after the package is
                // disposed and before the bytes are copied out.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // ToArray copies the stream's contents into a new array, so the returned bytes do
                // not depend on the stream after it is disposed.
                return report.ToArray();
            }
        }

        /// <summary>
        /// Lays out label/value pairs in columns 1 and 2, starting at row 7. row always points at
        /// the next free row. Each section records its top row in firstCustomRow, draws a border
        /// from there to row - 1, and leaves one blank row before the next section.
        /// </summary>
        private static void composeSheetReportInfo(ExcelWorksheet ews, mScopeReportRequest request, bool isLease)
        {
            const int initialRow = 7;

            int row = initialRow;
            int firstCol = 1;
            int secondCol = 2;

            int firstCustomRow = row;
            ExcelHelper.AddImage(ews, "mscope-banner.png", "Powered By RaldeNex");

            ExcelHelper.AddCustomTitle(ews, "Basic Information", row++, secondCol, firstCol);
            // The stored local timestamp is first turned into UTC, then into the template's time
            // zone below.
            var callTime = request.callTimeStampLocalTimeZone.ToUniversalTime();
            string feeName = isLease ? "Acquisition Fee: " : "Lender Fee: ";
            TimeZoneInfo timeZone;
            // If Timezone is null or is not a known system id, FindSystemTimeZoneById throws. The
            // catch then leaves callTime in UTC, so the sheet still gets a time.
            try
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(request.processParams.Timezone);
                callTime = TimeZoneInfo.ConvertTimeFromUtc(callTime, timeZone);
            }
            catch (Exception)
            {
                timeZone = TimeZoneInfo.Utc;//default to UTC
            }

            // The date uses the fixed MM/dd/yyyy pattern, while the time uses the current
            // culture's short time format.
            ExcelHelper.AddCustomCell(ews, new List<string> { "Prepared On: ", $"{callTime.ToString("MM/dd/yyyy")} at {callTime.ToShortTimeString()}" }, row++, firstCol);

            // This border covers only the title row. The call after "Vehicle Set" draws the border
            // around the whole section.
            ExcelHelper.AddCustomBorder(ews, firstCustomRow, firstCustomRow, firstCol, secondCol);

            ExcelHelper.AddCustomCell(ews, new List<string> { "Prepared By: ", request.mScopeRequest.processParams.User }, row++, firstCol);
            ExcelHelper.AddCustomCell(ews, new List<string> { "Template Name: ", request.mScopeRequest.processParams.reportName }, row, firstCol);
            // Template names can be long, so the value cell wraps its text and the label cell is
            // centered vertically next to it.
            ews.Cells[row, firstCol].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            ExcelHelper.SetCellWrapText(ews, row++, secondCol);
            ExcelHelper.AddCustomCell(ews, new List<string> { "Vehicle Set: ", request.mScopeRequest.processParams.vehicleSetName }, row++, firstCol);
            ExcelHelper.AddCustomBorder(ews, firstCustomRow, row - 1, firstCol, secondCol);
            row++;

            //Lender/Track Settings
            firstCustomRow = row;
            ExcelHelper.AddCustomTitle(ews, "Lender Settings", row++, secondCol, firstCol);
            // When trackCaptive is set, the trackLender list is not shown at all and a single
            // "Captive Lenders" row replaces it.
            if (request.composeParams.trackCaptive)
            {
                ExcelHelper.AddCustomCell(ews, new List<string> { "Tracked Lender: ", "Captive Lenders" }, row++, firstCol);
            }
            else
            {
                // count marks the first lender, which carries the "Tracked Lender" label. Later
                // lenders get an empty label, so the names stack under one heading. An empty list
                // leaves only the title row.
                int count = 0;
                foreach (var tLender in request.composeParams.trackLender.ToList())
                {
                    if (count == 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Tracked Lender: ", tLender }, row++, firstCol);
                    }
                    else
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "", tLender }, row++, firstCol);
                    }
                    count++;
                }
            }

            ExcelHelper.AddCustomBorder(ews, firstCustomRow, firstCustomRow, firstCol, secondCol);
            ExcelHelper.AddCustomBorder(ews, firstCustomRow, row - 1, firstCol, secondCol);
            row++;

            //Options and Requests
            firstCustomRow = row;
            // The title-row border is drawn on this row before the title text is written into it.
            ExcelHelper.AddCustomBorder(ews, firstCustomRow, firstCustomRow, firstCol, secondCol);

            ExcelHelper.AddTitle(ews, "Calculation Settings", row++, secondCol, firstCol);

            // A null Market shows as an empty value rather than failing.
            ExcelHelper.AddCustomCell(ews, new List<string> { "Market:  ", request.mScopeData.Market?.ToString() ?? "" }, row++, firstCol);

            ExcelHelper.AddCustomBorder(ews, firstCustomRow, firstCustomRow, firstCol, secondCol);

            // The ZIP is left-padded to five characters. For example, 501 becomes "00501", while a
            // value that already has five or more digits is unchanged.
            ExcelHelper.AddCustomCell(ews, new List<string> { "ZIP Code: ", request.mScopeRequest.ZIP.ToString().PadLeft(5, '0') }, row++, firstCol);

            // Lease shows the enum name. Every other scan mode is shown as "Finance".
            ExcelHelper.AddCustomCell(ews, new List<string> { "Scan Mode: ", request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease ? request.mScopeRequest.scanMode.ToString() : "Finance" }, row++, firstCol);
            ExcelHelper.AddCustomCell(ews, new List<string> { "Scan Type: ", ReportDataHelper.GetScanType(request) }, row++, firstCol);

            ExcelHelper.AddCustomCell(ews, new List<string> { "Customer Cash: ", ReportDataHelper.GetCustomerCashType(request) }, row++, firstCol);

            // Only the first credit score in the list is printed, and the row is left out when the
            // list is null or empty.
            if (request.mScopeRequest.Request?.creditScore?.Any() == true)
            {
                ExcelHelper.AddCustomCell(ews, new List<string> { "Credit Score: ", request.mScopeRequest.Request.creditScore[0].ToString() }, row++, firstCol);
            }

            if (request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease)
            {
                // Only the first annual mileage is shown. The N0 format adds group separators with
                // no decimals, so 12000 becomes "12,000" under an English culture.
                if (request.mScopeRequest.Request?.Lease?.annualMileage?.Any() == true)
                {
                    ExcelHelper.AddCustomCell(ews, new List<string> { "Annual Mileage: ", request.mScopeRequest.Request?.Lease?.annualMileage[0].ToString("N0") }, row++, firstCol);
                }
            }

            ExcelHelper.AddCustomBorder(ews, firstCustomRow, row - 1, firstCol, secondCol);
            row++;

            // The rebate section appears only when at least one conditional rebate exists. Each
            // rebate's Name becomes its own title-styled row, and a null entry passes a null name.
            if (request.mScopeRequest.processParams.conditionalRebate != null && request.mScopeRequest.processParams.conditionalRebate.Length > 0)
            {
                firstCustomRow = row;
                ExcelHelper.AddTitle(ews, "Rebate Options", row++, secondCol, firstCol);

                for (int i = 0; i < request.mScopeRequest.processParams.conditionalRebate.Length; i++)
                {
                    ExcelHelper.AddTitle(ews, request.mScopeRequest.processParams.conditionalRebate[i]?.Name, row++, secondCol, firstCol);
                    // The title-row border is drawn once, after the first rebate row has been
                    // written.
                    if (i == 0)
                    {
                        ExcelHelper.AddCustomBorder(ews, firstCustomRow, firstCustomRow, firstCol, secondCol);
                    }
                }

                ExcelHelper.AddCustomBorder(ews, firstCustomRow, row - 1, firstCol, secondCol);
                row++;
            }

            //Target Acquisition Settings
            if (request.mScopeRequest.processParams.tgtAcquisition != null)
            {
                // The whole target-acquisition block is skipped when tgtAcquisition is null. Its
                // outer border is drawn at the end of the block, around the settings, limits and
                // both ratio boxes.
                firstCustomRow = row;

                ExcelHelper.AddTitle(ews, "Target Acquisition Settings", row++, secondCol, firstCol);
                // These four rows always appear when target acquisition is set. Their text comes
                // from ReportDataHelper.
                ExcelHelper.AddCustomCell(ews, new List<string> { "Target Payment (+/-): ", ReportDataHelper.GetTASpreadValue(request) }, row++, firstCol);
                ExcelHelper.AddCustomCell(ews, new List<string> { "Weighted Target Payment: ", ReportDataHelper.GetTASpreadFromComparedWeightedPayment(request) }, row++, firstCol);
                ExcelHelper.AddCustomCell(ews, new List<string> { "Proration: ", ReportDataHelper.GetTAProration(request) }, row++, firstCol);
                ExcelHelper.AddCustomCell(ews, new List<string> { "Maintain Ratios at Limits: ", ReportDataHelper.GetTAMaintainRatiosAtLimits(request) }, row++, firstCol);

                // A rounding rule is listed only when the lower-payment or the higher-payment side
                // gives that component a positive share of the roll.
                if ((request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.rvPercentInRoll > 0) ||
                    (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0))
                {
                    ExcelHelper.AddCustomCell(ews, new List<string> { "Residual Rounding Rule: ", ReportDataHelper.GetTAResidualRoundingRule(request) }, row++, firstCol);
                }
                if ((request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.rebatePercentInRoll > 0) ||
                    (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.rebatePercentInRoll > 0))
                {
                    ExcelHelper.AddCustomCell(ews, new List<string> { "Rebate Rounding Rule: ", ReportDataHelper.GetTARebateRoundingRule(request) }, row++, firstCol);
                }
                if ((request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.incentivePercentInRoll > 0) ||
                    (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.incentivePercentInRoll > 0))
                {
                    ExcelHelper.AddCustomCell(ews, new List<string> { "Incentive Rounding Rule: ", ReportDataHelper.GetTAIncentiveRoundingRule(request) }, row++, firstCol);
                }
                if ((request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.acquisitionFeePercentInRoll > 0) ||
                    (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.acquisitionFeePercentInRoll > 0))
                {
                    // Removing the colon from feeName gives "Acquisition Fee Rounding Rule: " for
                    // leases and "Lender Fee Rounding Rule: " otherwise.
                    ExcelHelper.AddCustomCell(ews, new List<string> { $"{feeName.Replace(":", "")} Rounding Rule: ", ReportDataHelper.GetTAAquisitionFeeRoundingRule(request) }, row++, firstCol);
                }

                // After a blank row the Limits box starts. firstCustomBoxLimit marks its top row
                // for the fill color applied after the last limit.
                row++;
                int firstCustomBoxLimit = row;
                ExcelHelper.AddTitle(ews, "Limits", row++, secondCol, firstCol);

                if (isLease)
                {
                    // With no tracked-lender calc types, lease limits are shown as money factors
                    // with five decimals. The limit values here are read from
                    // request.processParams, while the surrounding conditions read
                    // request.mScopeRequest.processParams.
                    if (request.composeParams.trackLenderCalcType == null)
                    {
                        if (request.processParams.tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0)
                        {
                            ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum Money Factor: ", ReportDataHelper.dbltostr(request.processParams.tgtAcquisition?.lowerPayment?.moneyFactor ?? 0, 5) }, row++, firstCol);
                        }
                        if (request.processParams.tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                        {
                            ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum Money Factor: ", ReportDataHelper.dbltostr(request.processParams.tgtAcquisition?.higherPayment?.moneyFactor ?? 0, 5) }, row++, firstCol);
                        }
                    }
                    else
                    {

                        if (request.composeParams.trackLenderCalcType != null && request.composeParams.trackLenderCalcType.Any(t => t == MarseConstants.CalcTypeEnum.S))
                        {
                            if (request.processParams.tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0)
                            {
                                ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum Money Factor: ", ReportDataHelper.dbltostr(request.processParams.tgtAcquisition?.lowerPayment?.moneyFactor ?? 0, 5) }, row++, firstCol);
                            }
                            if (request.processParams.tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                            {
                                ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum Money Factor: ", ReportDataHelper.dbltostr(request.processParams.tgtAcquisition?.higherPayment?.moneyFactor ?? 0, 5) }, row++, firstCol);
                            }
                        }
                        if (request.composeParams.trackLenderCalcType != null && request.composeParams.trackLenderCalcType.Any(t => t == MarseConstants.CalcTypeEnum.I))
                        {
                            if (request.processParams.tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0)
                            {
                                ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum Rate: ", ReportDataHelper.dbltostr(request.processParams.tgtAcquisition?.lowerPayment?.interestRate ?? 0, 2) }, row++, firstCol);
                            }
                            if (request.processParams.tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                            {
                                ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum Rate: ", ReportDataHelper.dbltostr(request.processParams.tgtAcquisition?.higherPayment?.interestRate ?? 0, 2) }, row++, firstCol);
                            }
                        }
                        if (request.composeParams.trackLenderCalcType != null && request.composeParams.trackLenderCalcType.Any(t => t != MarseConstants.CalcTypeEnum.S && t != MarseConstants.CalcTypeEnum.I))
                        {
                            if (request.processParams.tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0)
                            {
                                ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum Rate: ", ReportDataHelper.dbltostr(request.processParams.tgtAcquisition?.lowerPayment?.interestRate ?? 0, 2) + "%" }, row++, firstCol);
                            }
                            if (request.processParams.tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                            {
                                ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum Rate: ", ReportDataHelper.dbltostr(request.processParams.tgtAcquisition?.higherPayment?.interestRate ?? 0, 2) + "%" }, row++, firstCol);
                            }
                        }
                    }

                    // The higher-payment residualPct is labelled as the minimum residual value and
                    // the lower-payment one as the maximum residual adjustment. Each appears only
                    // when that side's residual share is positive.
                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.residualPct != null)
                    {
                        if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.rvPercentInRoll > 0)
                        {
                            ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum Residual Value (%): ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.residualPct) }, row++, firstCol);
                        }
                    }
                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.residualPct != null)
                    {
                        if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0)
                        {
                            ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum Residual Adjustment (%): ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.residualPct) }, row++, firstCol);
                        }
                    }
                }
                // This check is separate from isLease. A scan mode that is neither Lease nor
                // Finance shows no rate limits at all.
                if (request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Finance)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.interestRate != null)
                    {
                        if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0)
                        {
                            ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum Rate: ", ReportDataHelper.dbltostr(request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.interestRate ?? 0, 2) + "%" }, row++, firstCol);
                        }
                    }
                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.interestRate != null)
                    {
                        if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                        {
                            ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum Rate: ", ReportDataHelper.dbltostr(request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.interestRate ?? 0, 2) + "%" }, row++, firstCol);
                        }
                    }
                }
                // For rebates and incentives the higher-payment side supplies the Minimum and the
                // lower-payment side the Maximum. The values use N2 after a dollar sign, so 1500
                // becomes "$1,500.00".
                if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.Rebate != null)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.rebatePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum Rebate: ", "$" + request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.Rebate.ToString("N2") }, row++, firstCol);
                    }
                }
                if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.Rebate != null)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.rebatePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum Rebate: ", "$" + request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.Rebate.ToString("N2") }, row++, firstCol);
                    }
                }
                if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.Incentive != null)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.incentivePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum Incentive: ", "$" + request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.Incentive.ToString("N2") }, row++, firstCol);
                    }
                }
                if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.Incentive != null)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.incentivePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum Incentive: ", "$" + request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.Incentive.ToString("N2") }, row++, firstCol);
                    }
                }
                // For the fee the sides are reversed: the lower-payment side supplies the Minimum
                // and the higher-payment side the Maximum.
                if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.AcquisitionFee != null)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.acquisitionFeePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Minimum " + feeName, "$" + request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.AcquisitionFee.ToString("N2") }, row++, firstCol);
                    }
                }
                if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.AcquisitionFee != null)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.acquisitionFeePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Maximum " + feeName + " ", "$" + request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.AcquisitionFee.ToString("N2") }, row++, firstCol);
                    }
                }
                // The light yellow fill covers the Limits title down to the last limit row. When
                // no limit applies, only the title row is colored.
                ExcelHelper.AddCustomColor(ews, firstCustomBoxLimit, row - 1, firstCol, secondCol, Color.FromArgb(255, 242, 204));

                #region Ratios When Lowering Payment

                // The title row is always written. The component rows and the blue fill appear
                // only when lowerPayment exists.
                row++;
                firstCustomBoxLimit = row;
                ExcelHelper.AddTitle(ews, "Ratios When Lowering Payment", row++, secondCol, firstCol);

                if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment != null)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0)
                    {
                        // Shares are stored as fractions and shown as percentages. For example,
                        // 0.25 times 100 gives "25%".
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Rate: ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.ratePercentInRoll * 100) }, row++, firstCol);
                    }

                    // The residual share is shown only for leases, matching the TA residual
                    // columns on the term sheets.
                    if (isLease)
                    {
                        if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0)
                        {
                            ExcelHelper.AddCustomCell(ews, new List<string> { "Residual Value: ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.rvPercentInRoll * 100) }, row++, firstCol);
                        }
                    }

                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.rebatePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Rebate: ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.rebatePercentInRoll * 100) }, row++, firstCol);
                    }

                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.incentivePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Incentive: ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.incentivePercentInRoll * 100) }, row++, firstCol);
                    }

                    if (request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.acquisitionFeePercentInRoll > 0)
                    {
                        // feeName already ends with a colon, so it serves directly as the label.
                        ExcelHelper.AddCustomCell(ews, new List<string> { feeName, string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.lowerPayment?.acquisitionFeePercentInRoll * 100) }, row++, firstCol);
                    }

                    ExcelHelper.AddCustomColor(ews, firstCustomBoxLimit, row - 1, firstCol, secondCol, Color.FromArgb(189, 215, 238));
                }

                #endregion

                #region Ratios When Raising Payment

                // This box mirrors the lowering box, using higherPayment and a green fill.
                row++;
                firstCustomBoxLimit = row;
                ExcelHelper.AddTitle(ews, "Ratios When Raising Payment", row++, secondCol, firstCol);

                if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment != null)
                {
                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Rate: ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.ratePercentInRoll * 100) }, row++, firstCol);
                    }

                    if (isLease)
                    {
                        if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.rvPercentInRoll > 0)
                        {
                            ExcelHelper.AddCustomCell(ews, new List<string> { "Residual Value: ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.rvPercentInRoll * 100) }, row++, firstCol);
                        }
                    }

                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.rebatePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Rebate: ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.rebatePercentInRoll * 100) }, row++, firstCol);
                    }

                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.incentivePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { "Incentive: ", string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.incentivePercentInRoll * 100) }, row++, firstCol);
                    }

                    if (request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.acquisitionFeePercentInRoll > 0)
                    {
                        ExcelHelper.AddCustomCell(ews, new List<string> { feeName, string.Format("{0}%", request.mScopeRequest.processParams.tgtAcquisition?.higherPayment?.acquisitionFeePercentInRoll * 100) }, row++, firstCol);
                    }

                    ExcelHelper.AddCustomColor(ews, firstCustomBoxLimit, row - 1, firstCol, secondCol, Color.FromArgb(198, 224, 180));
                }

                #endregion

                // The border runs from the "Target Acquisition Settings" title to the last row
                // written, enclosing all of its boxes.
                ExcelHelper.AddCustomBorder(ews, firstCustomRow, row - 1, firstCol, secondCol);
            }

            //Final
            ews.Column(firstCol).Width = ExcelHelper.GetTrueColumnWidth(31.71);
            // The two column widths are set last, whichever sections were written, and are passed
            // through ExcelHelper.GetTrueColumnWidth.
            ews.Column(secondCol).Width = ExcelHelper.GetTrueColumnWidth(31);

        }

        #region Process Terms
        /// <summary>
        /// Adds one sheet per term in ascending term order, named after the term value. EPPlus does
        /// not allow two sheets with the same name, so term values must be distinct. All sheets
        /// share the same prefetched data list.
        /// </summary>
        private static void processTerms(ExcelPackage excel, mScopeReportRequest request, bool isLease, List<ReportData> data)
        {
            int firstRow = 1;
            foreach (var term in request.mScopeData.Term.OrderBy(f => f.Term))
            {
                var worksheet = excel.Workbook.Worksheets.Add(term.Term.ToString());
                //Compose table
                composeSheet(worksheet, request, term, isLease, data, firstRow);
                // Column reordering runs only after composeSheet has finished the sheet, and it
                // uses the same firstRow where the header was written.
                ExcelColumnsTransformation.SetDynamicColumnOrderSheet(worksheet, false, request, firstRow);
                logger.Debug($"Term {term.Term} done");
            }
        }
        /// <summary>
        /// Writes the header at firstRow and the body starting on the next row, then auto-fits
        /// every header column.
        /// </summary>
        private static void composeSheet(ExcelWorksheet ews, mScopeReportRequest request, mScopeTermResponse term, bool isLease, List<ReportData> data, int firstRow = 1)
        {
            int row = firstRow;

            // Rows without programInfo or compareTo are dropped here. composeBody reads both from
            // every remaining row without checking.
            var sortedData = ReportDataHelper.GetDataByTerm(data, term.Term)
                                .Where(t => t.Item.programInfo != null && t.Item.compareTo != null).ToList();

            // A null incentive counts as 0, so the result is true only when some program has a
            // positive incentive.
            bool hasIncentive = sortedData.Any(x => (x.Item.programInfo?.Incentive ?? 0) > 0);

            var header = BuildSummaryHeader(isLease, hasIncentive, request.mScopeRequest.processParams.tgtAcquisition);
            //Headers
            int maxcol = header.Count;
            ExcelHelper.AddHeader(ews, header, row++);

            //Content
            row = composeBody(ews, request, row, maxcol, sortedData, hasIncentive, request.mScopeRequest.processParams.tgtAcquisition);

            for (int col = 1; col <= maxcol; col++)
            {
                ews.Column(col).AutoFit();
            }
        }
        /// <summary>
        /// Returns the column titles in the exact order in which FillVehicleData writes cells. For
        /// a finance report without target acquisition this gives 21 columns: 9 base columns,
        /// Spread, Rate, 5 more up to the blank spacer, and 5 trailing columns. A lease adds
        /// Residual Value, giving 22.
        /// </summary>
        private static List<string> BuildSummaryHeader(bool isLease, bool hasIncentive, mScopeTargetAcquisionRequest tgtAcquisition)
        {
            var header = new List<string> { "Year", "Make", "Model", "MsCode", "M.Number", "Trim", "MSRP", "Lender", "Payment" };

            // In weighted mode two columns take the place of the single Spread column, so every
            // later column shifts right by one.
            if (tgtAcquisition != null && tgtAcquisition.spreadFromComparedWeightedPayment)
            {
                header.AddRange(new List<string> { "Weighted Payment", "Weighted Spread" });
            }
            else
            {
                header.AddRange(new List<string> { "Spread" });
            }

            header.Add("Rate");
            if (isLease)
            {
                header.AddRange(new List<string> { "Residual Value" });
            }
            // The " " entry is a blank spacer column. FillVehicleData skips it with a bare col++.
            header.AddRange(new List<string> { "Rebate", "Incentive", isLease ? "Acquisition Fee" : "Lender Fee", "PVI", " " });
            if (tgtAcquisition != null)
            {
                // Three TA columns always appear. Then comes one value column per component with a
                // positive share on either side, then the change columns in the same component
                // order, then Yield Change, RV Risk (lease with a residual share only) and
                // Gain/Loss.
                header.AddRange(new List<string> { "Target Payment", "Acquired Payment", "TA Spread" });

                if (tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0 ||
                    tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                {
                    header.Add("TA Rate");
                }

                if (isLease)
                {
                    if (tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0 ||
                        tgtAcquisition?.higherPayment?.rvPercentInRoll > 0)
                    {
                        header.Add("TA Residual Value");
                    }
                }

                if (tgtAcquisition?.lowerPayment?.rebatePercentInRoll > 0 ||
                    tgtAcquisition?.higherPayment?.rebatePercentInRoll > 0)
                {
                    header.Add("TA Rebate");
                }
                if (tgtAcquisition?.lowerPayment?.incentivePercentInRoll > 0 ||
                    tgtAcquisition?.higherPayment?.incentivePercentInRoll > 0)
                {
                    header.Add("TA Incentive");
                }
                if (tgtAcquisition?.lowerPayment?.acquisitionFeePercentInRoll > 0 ||
                    tgtAcquisition?.higherPayment?.acquisitionFeePercentInRoll > 0)
                {
                    header.Add(isLease ? "TA Acquisition Fee" : "TA Lender Fee");
                }
                if (tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0 ||
                    tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                {
                    header.Add("TA Rate Change");
                }
                if (isLease)
                {
                    if (tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0 ||
                        tgtAcquisition?.higherPayment?.rvPercentInRoll > 0)
                    {
                        header.Add("TA Residual Change");
                    }
                }
                if (tgtAcquisition?.lowerPayment?.rebatePercentInRoll > 0 ||
                    tgtAcquisition?.higherPayment?.rebatePercentInRoll > 0)
                {
                    header.Add("TA Rebate Change");
                }
                if (tgtAcquisition?.lowerPayment?.incentivePercentInRoll > 0 ||
                    tgtAcquisition?.higherPayment?.incentivePercentInRoll > 0)
                {
                    header.Add("TA Incentive Change");
                }
                if (tgtAcquisition?.lowerPayment?.acquisitionFeePercentInRoll > 0 ||
                    tgtAcquisition?.higherPayment?.acquisitionFeePercentInRoll > 0)
                {
                    header.Add(isLease ? "TA Acquisition Fee Change" : "TA Lender Fee Change");
                }

                header.Add("TA Yield Change");
                
                if (isLease)
                {
                    if (tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0 ||
                        tgtAcquisition?.higherPayment?.rvPercentInRoll > 0)
                    {
                        header.Add("TA RV Risk");
                    }
                }

                header.Add("TA Gain/Loss");
            }

            // Competitive Link exists only with target acquisition. Only then does the body write
            // a second link into the column after Tracked Link.
            header.AddRange(new List<string> { "Vehicle Class", "Vehicle Category", "Track ID", "Competitive ID", "Tracked Link" });

            if (tgtAcquisition != null)
            {
                header.Add("Competitive Link");
            }
            return header;
        }
        /// <summary>
        /// Writes a tracked row followed by its sorted compared rows for each data entry, and
        /// returns the first row after the last one written.
        /// </summary>
        private static int composeBody(ExcelWorksheet ews, mScopeReportRequest request, int row, int maxcol, List<ReportData> sortedData, bool hasIncentive, mScopeTargetAcquisionRequest tgtAcquisition)
        {
            // f numbers the tracked vehicles. It is incremented before the null-vehicle check, so
            // a skipped entry still uses up a number. For example, if the second entry has no
            // vehicle, the third tracked vehicle shows Track ID 3.
            int f = 0;

            // Declared outside the loop, this value is shared by every row on the sheet. It starts
            // as S for leases and L otherwise.
            var trackedCalcType = request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease ?
                MarseConstants.CalcTypeEnum.S : MarseConstants.CalcTypeEnum.L;

            foreach (var d1 in sortedData)
            {
                f++;

                var vehicle = d1.Vehicle;
                var tracked = d1.Item;//base

                if (vehicle == null) continue;

                // Writes one full row at the current row and then advances row. row is captured,
                // so successive calls fill consecutive rows. The parameters are the vehicle, its
                // response item, the track number, the compare number, the tracked vehicle's code
                // and the term.
                Action<mScopeVehicleData, mScopeVehicleResponse, int, int, string, int> FillVehicleData = (v, item, trackId, compareId, mscode, term) =>
                {
                    int col = 1;

                    // This is the calc type used for the base Rate column: the item's own
                    // calcType, or S for leases and L otherwise.
                    Func<MarseConstants.CalcTypeEnum> indicatorF = () => item.programInfo?.calcType ?? (request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease ? MarseConstants.CalcTypeEnum.S : MarseConstants.CalcTypeEnum.L);

                    // trackedCalcType is updated only when the item has no tgtAcquisition.
                    // Otherwise it returns whatever an earlier call left behind, which can come
                    // from a previous row or an earlier tracked group. The function runs only
                    // inside the target-acquisition columns.
                    Func<MarseConstants.CalcTypeEnum> trackedIndicatorF = () =>
                    {
                        if (item.tgtAcquisition == null)
                        {
                            trackedCalcType = item.programInfo?.calcType ??
                        (request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease ? MarseConstants.CalcTypeEnum.S : MarseConstants.CalcTypeEnum.L);
                        }
                        return trackedCalcType;
                    };

                    // Cells are written left to right with col++, in the same order as
                    // BuildSummaryHeader. Adding or removing a write here without the matching
                    // header change shifts every later column.
                    ews.Cells[row, col++].Value = v.Year;
                    ews.Cells[row, col++].Value = v.Make;
                    ews.Cells[row, col++].Value = v.Model;
                    ews.Cells[row, col++].Value = v.msCode;
                    ews.Cells[row, col++].Value = v.modelNumber;
                    ews.Cells[row, col++].Value = v.Description;
                    ExcelHelper.AddCurrency(ews, v, v.MSRP, row, col++);
                    ExcelHelper.AddText(ews, item.programInfo, item.programInfo?.Lender, row, col++, item.programInfo?.Legend ?? mScopeLegend.Captive);
                    ExcelHelper.AddCurrency(ews, item.programInfo, item.programInfo?.Payment, row, col++);

                    if (tgtAcquisition?.spreadFromComparedWeightedPayment == true)
                    {
                        // A missing weighted payment falls back to the program payment, and a
                        // missing weighted spread is written as 0. The two weighted columns are
                        // therefore never left empty.
                        if (item.comparedWeightedPayment != null)
                        {
                            ExcelHelper.AddCurrency(ews, item, item.comparedWeightedPayment, row, col++);
                        }
                        else
                        {
                            ExcelHelper.AddCurrency(ews, item, item.programInfo?.Payment, row, col++);
                        }
                        if (item.weightedSpread != null)
                        {
                            ExcelHelper.AddCurrencyWithGradient(ews, item, item.weightedSpread, row, col++);
                        }
                        else
                        {
                            ExcelHelper.AddCurrency(ews, item, 0, row, col++);
                        }
                    }
                    else
                    {
                        if (item.Spread != null)
                        {
                            ExcelHelper.AddCurrencyWithGradient(ews, item, item.Spread, row, col++);
                        }
                        else
                        {
                            // With no spread the cell is left empty, but col still advances so the
                            // later values stay under their headers.
                            col++;
                        }
                    }
                    ExcelHelper.AddRate(ews, item.programInfo, item.programInfo?.Rate, indicatorF(), row, col++);
                    if (request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease)
                    {
                        // The residual column exists only for leases, matching the header built
                        // for the same scan mode.
                        ExcelHelper.AddResidualIfExistWithColor(ews, item.programInfo, item.programInfo?.Residual, row, col++, true);
                    }
                    // The two rebate parts are summed. Because of the null-conditional access, the
                    // sum is null when programInfo is null.
                    ExcelHelper.AddCurrency(ews, item.programInfo, item.programInfo?.CCRRebate + item.programInfo?.nonCCRRebate, row, col++);
                    ExcelHelper.AddCurrency(ews, item.programInfo, item.programInfo?.Incentive, row, col++);
                    ExcelHelper.AddCurrency(ews, item.programInfo, item.programInfo?.AcqFee, row, col++);
                    ExcelHelper.AddPVIIfExistWithColor(ews, item.programInfo, item.programInfo?.PVI, row, col++);
                    // Skips the blank spacer column.
                    col++;
                    // The method parameter decides which columns exist, while each row's own
                    // item.tgtAcquisition supplies the values, which may be null for that row.
                    if (tgtAcquisition != null)
                    {
                        ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.targetPayment, row, col++);
                        // Acquired payments more than 1% away from the target are shown red. For
                        // example, with a target of 400 and an acquired payment of 405, the gap of
                        // 5 exceeds 4, so the cell is flagged. A missing value on either side
                        // counts as within range.
                        bool greaterThanOnePercentDiff = item.tgtAcquisition?.targetPayment != null && item.tgtAcquisition?.acquiredPayment != null ?
                            Math.Abs((double)item.tgtAcquisition.targetPayment - (double)item.tgtAcquisition.acquiredPayment) > ((double)item.tgtAcquisition.targetPayment * 0.01)
                            : false;
                        ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.acquiredPayment, row, col++,
                            greaterThanOnePercentDiff ? StyleNames.DollarRedStyle : StyleNames.DollarWhiteStyle);
                        ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.Spread, row, col++);
                        // Each condition below repeats the header's condition for the same column,
                        // so a row writes a TA cell exactly when the header has that column.
                        if (tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0 ||
                            tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                        {
                            ExcelHelper.AddRate(ews, item.tgtAcquisition, item.tgtAcquisition?.Rate, trackedIndicatorF(), row, col++);
                        }
                        if (request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease)
                        {
                            if (tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0 ||
                                tgtAcquisition?.higherPayment?.rvPercentInRoll > 0)
                            {
                                // When roundTo or its Residual flag is missing, true is passed to
                                // the helper.
                                ExcelHelper.AddResidualIfExistWithColor(ews, item.tgtAcquisition, item.tgtAcquisition?.residualPct, row, col++, 
                                    tgtAcquisition?.roundTo?.Residual ?? true);
                            }
                        }
                        if (tgtAcquisition?.lowerPayment?.rebatePercentInRoll > 0 ||
                            tgtAcquisition?.higherPayment?.rebatePercentInRoll > 0)
                        {
                            ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.Rebate, row, col++);
                        }
                        if (tgtAcquisition?.lowerPayment?.incentivePercentInRoll > 0 ||
                            tgtAcquisition?.higherPayment?.incentivePercentInRoll > 0)
                        {
                            ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.Incentive, row, col++);
                        }
                        if (tgtAcquisition?.lowerPayment?.acquisitionFeePercentInRoll > 0 ||
                            tgtAcquisition?.higherPayment?.acquisitionFeePercentInRoll > 0)
                        {
                            ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.acquisitionFee, row, col++);                            
                        }
                        if (tgtAcquisition?.lowerPayment?.ratePercentInRoll > 0 ||
                            tgtAcquisition?.higherPayment?.ratePercentInRoll > 0)
                        {
                            ExcelHelper.AddRate(ews, item.tgtAcquisition, item.tgtAcquisition?.rateChange, trackedIndicatorF(), row, col++);
                        }
                        if (request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease)
                        {
                            if (tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0 ||
                                tgtAcquisition?.higherPayment?.rvPercentInRoll > 0)
                            {
                                ExcelHelper.AddResidualIfExistWithColor(ews, item.tgtAcquisition, item.tgtAcquisition?.residualChange, row, col++,
                                    tgtAcquisition?.roundTo?.Residual ?? true);
                            }
                        }
                        if (tgtAcquisition?.lowerPayment?.rebatePercentInRoll > 0 ||
                            tgtAcquisition?.higherPayment?.rebatePercentInRoll > 0)
                        {
                            ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.rebateChange, row, col++);
                        }
                        if (tgtAcquisition?.lowerPayment?.incentivePercentInRoll > 0 ||
                            tgtAcquisition?.higherPayment?.incentivePercentInRoll > 0)
                        {
                            ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.incentiveChange, row, col++);
                        }
                        if (tgtAcquisition?.lowerPayment?.acquisitionFeePercentInRoll > 0 ||
                            tgtAcquisition?.higherPayment?.acquisitionFeePercentInRoll > 0)
                        {
                            ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.acquisitionFeeChange, row, col++);                            
                        }
                        // Yield change and gain/loss are written for every row under target
                        // acquisition, matching their unconditional headers.
                        ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.yieldChange, row, col++);
                        if (request.mScopeRequest.scanMode == MarseConstants.ScanModeEnum.Lease)
                        {
                            if (tgtAcquisition?.lowerPayment?.rvPercentInRoll > 0 ||
                                tgtAcquisition?.higherPayment?.rvPercentInRoll > 0)
                            {
                                ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.residualRisk, row, col++);
                            }
                        }
                        ExcelHelper.AddCurrency(ews, item.tgtAcquisition, item.tgtAcquisition?.profitAndLoss, row, col++);
                    }

                    ews.Cells[row, col++].Value = v.vehicleClass;
                    ews.Cells[row, col++].Value = v.vehicleCategory;

                    // For a tracked row compareId is 0. Compared rows get 1, 2 and so on within
                    // their tracked group, all sharing the tracked row's trackId.
                    ews.Cells[row, col++].Value = trackId;
                    ews.Cells[row, col++].Value = compareId;
                    // When the configured base address is empty, no link cells are written and the
                    // link columns stay blank.
                    string baseUrl = SELRIVEX.Communication.DefaultConfig.GetConfigValue("mScope.DealerPortal");
                    string url;
                    if (!string.IsNullOrEmpty(baseUrl))
                    {
                        // The link carries the template id and the tracked code, plus the
                        // competitive code when the item has target acquisition. It then adds the
                        // term and the target payment rounded to two decimals, with 0 when
                        // missing. For example, a target of 399.456 gives tapay=399.46.
                        url = string.Format("{0}/#/mScope/VehicleSampling?app=mscope&templateid={1}", baseUrl, request.mScopeRequest.processParams.templateId) + $"&tracked={mscode}";
                        if (item.tgtAcquisition != null)
                        {
                            url = url + $"&competitive={v.msCode}";
                        }
                        url += $"&term={term}&tapay={Math.Round(item.tgtAcquisition?.targetPayment ?? 0.0, 2)}";
                        ews.Cells[row, col].Hyperlink = new ExcelHyperLink(url, UriKind.Absolute);
                        ews.Cells[row, col].Value = "Link To Tracked";
                        // Without target acquisition, a compared vehicle whose code differs,
                        // ignoring case, replaces the tracked link in the same cell with a
                        // competitive link.
                        if (item.tgtAcquisition == null && !mscode.Equals(v.msCode, StringComparison.InvariantCultureIgnoreCase))
                        {
                            var cHyp = new ExcelHyperLink(string.Format("{0}/#/mScope/VehicleSampling?app=mscope&templateid={1}", baseUrl, request.mScopeRequest.processParams.templateId) + string.Format("&tracked={0}&competitive={1}&term={2}", mscode, v.msCode, term), UriKind.Absolute);
                            ews.Cells[row, col].Hyperlink = cHyp;
                            ews.Cells[row, col].Value = "Link To Competitive";
                        }
                        // With target acquisition, the competitive link goes into the next column,
                        // under the "Competitive Link" header. A row whose code matches the
                        // tracked code writes only the tracked link.
                        if (item.tgtAcquisition != null && !mscode.Equals(v.msCode, StringComparison.InvariantCultureIgnoreCase))
                        {
                            var cHyp = new ExcelHyperLink(string.Format("{0}/#/mScope/VehicleSampling?app=mscope&templateid={1}", baseUrl, request.mScopeRequest.processParams.templateId) + string.Format("&tracked={0}&competitive={1}&term={2}", mscode, v.msCode, term), UriKind.Absolute);
                            col++;
                            ews.Cells[row, col].Hyperlink = cHyp;
                            ews.Cells[row, col].Value = "Link To Competitive";
                        }
                    }

                    // Moves to the next row. Callers use row - 1 to style the row just written.
                    row++;
                };


                // The tracked row uses its own item and compareId 0. It is then filled blue across
                // all header columns.
                FillVehicleData(vehicle, tracked, f, 0, vehicle.msCode, d1.Term);
                ExcelHelper.AddColor(ews, row - 1, 1, maxcol, Color.FromArgb(189, 215, 238));

                int s = 0;
                // The compared items are ordered by GetSort using the template's sortBy, the
                // weighted-payment flag and the vehicle list. s restarts at 0 for each tracked
                // vehicle.
                foreach (var c in ReportDataHelper.GetSort(d1.Item.compareTo.ToList(), request.mScopeRequest.processParams.sortBy, request.mScopeRequest.processParams.tgtAcquisition?.spreadFromComparedWeightedPayment ?? false, request.mScopeData.Vehicle))
                {
                    // The vehicle record is found by matching id in the request's vehicle list.
                    // FirstOrDefault returns null when no vehicle matches.
                    var c2 = request.mScopeData.Vehicle.FirstOrDefault(x => x.id == c.id);

                    FillVehicleData(c2, c, f, ++s, vehicle.msCode, d1.Term);
                }
            }
            // composeSheet receives the next free row after the last tracked group.
            return row;
        }
        #endregion
    }
}
