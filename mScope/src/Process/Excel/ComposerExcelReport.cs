/*
 * Keeps the Excel report layouts and the default column titles as JSON text in string fields, and
 * parses them with Newtonsoft.Json into the nested model classes. A caller builds the object with
 * a logger, sets ReportName and then calls init. init parses both strings into the private
 * reportColumns field and picks the layout whose name matches into reportHeadersModel.
 * getHeadersAll parses the same strings without looking at ReportName or at anything init stored.
 * The lowercase ids in each layout's column lists are the id values of the default column entries,
 * which carry the display titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using Newtonsoft.Json;
using OfficeOpenXml;
using NLog;
using System.Data.SqlClient;


namespace mScope.Process.Excel
{
    /// <summary>
    /// Holds the column sets per report layout and the default column titles, and picks the layout
    /// that matches ReportName.
    /// </summary>
    public class ComposerExcelReport
    {
        /// <summary>
        /// The only constructor assigns the logger it receives to this field, so this initial class
        /// logger is replaced on every construction.
        /// </summary>
        private NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This must equal 'composerUngrouped' or 'composerGroupedMakeModel' exactly for init to
        /// find a layout. Changing it after init has no effect on reportHeadersModel until init
        /// runs again.
        /// </summary>
        public string ReportName = "";
        /// <summary>
        /// Only init assigns this. It stays null when ReportName was empty at the last init call,
        /// and it also stays null when no layout has that name.
        /// </summary>
        ReportHeadersModel reportHeadersModel;

        #region "JSON Headers"


        /// <summary>
        /// Column sets per report layout, keyed by ReportName. The JSON uses single quotes, which
        /// Newtonsoft.Json accepts when reading. Only composerUngrouped lists tracked_link and
        /// competitive_link.
        /// </summary>
        public string ReportColumnsByType = @"
            [
                {
                    'ReportName':'composerUngrouped',
                    'UseAverageReport':false,
                    'groupBy':0,
                    'ColumnsGeneral':[
                        'year','make','model','mscode','mnumber','trim'
                        ,'msrp','lender','payment','weightedpmt'
                        ,'weightedspread','spread','rate','rebate'
                        ,'incentive','pvi'
                        ,'vehicle_class','vehicle_category','trackid','compareid', 'tracked_link', 'competitive_link'             
                    ],  
                            'ColumnsOnlyFinance':[
                                'lenderfee'
                            ],
                            'ColumnsOnlyLease':[
                                'residualvalue',
                                'acquisitionfee'
                            ],
                            'ColumnsOnlyExtendedTgtAcquisition':[
                                'target_payment','acquired_payment','ta_spread','ta_rate',
                                'ta_rate_change',
                                'ta_rebate_change',
                                'ta_incentive_change',
                                'ta_yield_change',
                                'ta_rebate',
                                'ta_incentive',
                                'ta_gain_loss'
                            ],
                            'ColumnsFinanceAndExtendedTgtAcquisition':[
                                'ta_lenderfee',
                                'ta_lenderfee_change'
                            ], 
                            'ColumnsLeaseAndExtendedTgtAcquisition':[
                                'ta_residualvalue',
                                'ta_residual_change',
                                'ta_acquisitionfee',
                                'ta_acquisitionfee_change',
                                'ta_rv_risk'
                            ]
               },
                {
                    'ReportName':'composerGroupedMakeModel',
                    'UseAverageReport':false,
                    'groupBy':1,
                    'ColumnsGeneral':[
                        'year','make','model','mscode','mnumber','trim'
                        ,'msrp','lender','payment','weightedpmt'
                        ,'weightedspread','spread','rate','rebate'
                        ,'incentive','pvi'
                        ,'vehicle_class','vehicle_category','trackid','compareid'                   
                    ],  
                            'ColumnsOnlyFinance':[
                                'lenderfee'
                            ],
                            'ColumnsOnlyLease':[
                                'residualvalue',
                                'acquisitionfee'
                            ],
                            'ColumnsOnlyExtendedTgtAcquisition':[
                                'target_payment','acquired_payment','ta_spread','ta_rate',
                                'ta_rate_change',
                                'ta_rebate_change',
                                'ta_incentive_change',
                                'ta_yield_change',
                                'ta_rebate',
                                'ta_incentive',
                                'ta_gain_loss'
                            ],
                            'ColumnsFinanceAndExtendedTgtAcquisition':[
                                'ta_lenderfee',
                                'ta_lenderfee_change'
                            ],
                            'ColumnsLeaseAndExtendedTgtAcquisition':[
                                'ta_residualvalue',
                                'ta_residual_change',
                                'ta_acquisitionfee',
                                'ta_acquisitionfee_change',
                                'ta_rv_risk'
                            ] 
               },
        
            ]
        ";

        /// <summary>
        /// Default titles for every column id. The Description text is what the sheet header shows,
        /// and ExcelColumnsTransformation matches Year, Make, Model, MsCode, M.Number, Trim and
        /// MSRP by exact text to freeze columns. Renaming one of those seven stops that freeze.
        /// </summary>
        public string mScopeReportColumnsJSON = @"
            [
                {
                    'id':'year',
                    'Description':'Year',
                    'Visibility':1,
                    'Order':1
                },
                {
                'id':'make',
                    'Description':'Make',
                    'Visibility':1,
                    'Order':2
                },
                {
                'id':'model',
                    'Description':'Model',
                    'Visibility':1,
                    'Order':3
                },
                {
                'id':'mscode',
                    'Description':'MsCode',
                    'Visibility':1,
                    'Order':4
                },
                {
                'id':'mnumber',
                    'Description':'M.Number',
                    'Visibility':1,
                    'Order':5
                },
				{
                'id':'trim',
                    'Description':'Trim',
                    'Visibility':1,
                    'Order':6
                },
                {
                'id':'msrp',
                    'Description':'MSRP',
                    'Visibility':1,
                    'Order':7
                },
                 {
                'id':'lender',
                    'Description':'Lender',
                    'Visibility':1,
                    'Order':8
                }, 
                 {
                'id':'payment',
                    'Description':'Payment',
                    'Visibility':1,
                    'Order':9
                },  
                 {
                'id':'weightedpmt',
                    'Description':'Weighted Payment',
                    'Visibility':1,
                    'Order':10
                },
                 {
                'id':'weightedspread',
                    'Description':'Weighted Spread',
                    'Visibility':1,
                    'Order':11
                }, 	
                {
                    'id':'spread',
                    'Description':'Spread',
                    'Visibility':1,
                    'Order':12
                },
                 {
                'id':'rate',
                    'Description':'Rate',
                    'Visibility':1,
                    'Order':13
                }, 	
                 {
                'id':'residualvalue',
                    'Description':'Residual Value',
                    'Visibility':1,
                    'Order':14
                }, 	
                 {
                'id':'rebate',
                    'Description':'Rebate',
                    'Visibility':1,
                    'Order':15
                }, 
                 {
                'id':'incentive',
                    'Description':'Incentive',
                    'Visibility':1,
                    'Order':16
                }, 	
                {
                'id':'acquisitionfee',
                    'Description':'Acquisition Fee',
                    'Visibility':1,
                    'Order':17
                }, 
                 {
                'id':'lenderfee',
                    'Description':'Lender Fee',
                    'Visibility':1,
                    'Order':18
                }, 
                 {
                'id':'pvi',
                    'Description':'PVI',
                    'Visibility':1,
                    'Order':19
                }, 	
                 {
                'id':'target_payment',
                    'Description':'Target Payment',
                    'Visibility':1,
                    'Order':20
                }, 
                 {
                'id':'acquired_payment',
                    'Description':'Acquired Payment',
                    'Visibility':1,
                    'Order':21
                }, 	
                 {
                'id':'ta_spread',
                    'Description':'TA Spread',
                    'Visibility':1,
                    'Order':22
                }, 
                 {
                'id':'ta_rate',
                    'Description':'TA Rate',
                    'Visibility':1,
                    'Order':23
                }, 	
                 {
                'id':'ta_residualvalue',
                    'Description':'TA Residual Value',
                    'Visibility':1,
                    'Order':24
                }, 	
                 {
                'id':'ta_rebate',
                    'Description':'TA Rebate',
                    'Visibility':1,
                    'Order':25
                }, 	
                 {
                'id':'ta_incentive',
                    'Description':'TA Incentive',
                    'Visibility':1,
                    'Order':26
                }, 
                 {
                'id':'ta_acquisitionfee',
                    'Description':'TA Acquisition Fee',
                    'Visibility':1,
                    'Order':27
                }, 	
                 {
                'id':'ta_lenderfee',
                    'Description':'TA Lender Fee',
                    'Visibility':1,
                    'Order':28
                }, 	
                 {
                'id':'ta_rate_change',
                    'Description':'TA Rate Change',
                    'Visibility':1,
                    'Order':29
                }, 
                 {
                'id':'ta_residual_change',
                    'Description':'TA Residual Change',
                    'Visibility':1,
                    'Order':30
                },               
                 {
                'id':'ta_rebate_change',
                    'Description':'TA Rebate Change',
                    'Visibility':1,
                    'Order':31
                }, 
                {
                'id':'ta_incentive_change',
                    'Description':'TA Incentive Change',
                    'Visibility':1,
                    'Order':32
                },
                 {
                'id':'ta_acquisitionfee_change',
                    'Description':'TA Acquisition Fee Change',
                    'Visibility':1,
                    'Order':33
                }, 
                 {
                'id':'ta_lenderfee_change',
                    'Description':'TA Lender Fee Change',
                    'Visibility':1,
                    'Order':34
                }, 
                 {
                'id':'ta_yield_change',
                    'Description':'TA Yield Change',
                    'Visibility':1,
                    'Order':35
                }, 
                 {
                'id':'ta_rv_risk',
                    'Description':'TA RV Risk',
                    'Visibility':1,
                    'Order':36
                }, 	
                 {
                'id':'ta_gain_loss',
                    'Description':'TA Gain/Loss',
                    'Visibility':1,
                    'Order':37
                }, 	
                 {
                'id':'vehicle_class',
                    'Description':'Vehicle Class',
                    'Visibility':1,
                    'Order':38
                },	
                 {
                'id':'vehicle_category',
                    'Description':'Vehicle Category',
                    'Visibility':1,
                    'Order':39
                },
                 {
                'id':'trackid',
                    'Description':'Track ID',
                    'Visibility':1,
                    'Order':40
                },	
                 {
                'id':'compareid',
                    'Description':'Competitive ID',
                    'Visibility':1,
                    'Order':41
                },		
                {
                'id':'tracked_link',
                    'Description':'Tracked Link',
                    'Visibility':1,
                    'Order':42
                },	
                {
                'id':'competitive_link',
                    'Description':'Competitive Link',
                    'Visibility':1,
                    'Order':43
                }
            ]
        ";

        /// <summary>
        /// Pairs the per-layout column sets with the default column titles.
        /// </summary>
        public class mScopeReportColumnsModel
        {
            /// <summary>
            /// Each element comes from one object in ReportColumnsByType, so with the current JSON
            /// the list holds two layouts, ungrouped first.
            /// </summary>
            public List<ReportHeadersModel> ReportColumnsByTypes { get; set; }
            /// <summary>
            /// Each element comes from one object in mScopeReportColumnsJSON, in file order, which
            /// is also ascending Order.
            /// </summary>
            public List<mScopeReportDefaultColumn> mScopeReportDefaultColumns { get; set; }
        }
        /// <summary>
        /// One report layout. groupBy is 0 for composerUngrouped and 1 for composerGroupedMakeModel
        /// in ReportColumnsByType.
        /// </summary>
        public class ReportHeadersModel
        {
            /// <summary>
            /// init compares this with Equals called on this value, so every layout object in the
            /// JSON needs a ReportName. A layout without one would make that comparison fail with a
            /// null reference.
            /// </summary>
            public string ReportName { get; set; }

            /// <summary>
            /// Both layouts in ReportColumnsByType set this to false, and nothing in this class
            /// reads it.
            /// </summary>
            public bool UseAverageReport { get; set; }
            /// <summary>
            /// Only deserialized here. Nothing in this class reads it or branches on it.
            /// </summary>
            public int groupBy { get; set; }

            /// <summary>
            /// Columns shown for both finance and lease.
            /// </summary>
            public List<string> ColumnsGeneral { get; set; }

            /// <summary>
            /// Both layouts hold the single id 'lenderfee' here. The lease counterpart below holds
            /// 'residualvalue' and 'acquisitionfee'.
            /// </summary>
            public List<string> ColumnsOnlyFinance { get; set; }
            /// <summary>
            /// Holds 'residualvalue' and 'acquisitionfee' in both layouts. In the default column
            /// list their Order values are 14 and 17, between general columns such as rate (13) and
            /// rebate (15), not after them.
            /// </summary>
            public List<string> ColumnsOnlyLease { get; set; }
            /// <summary>
            /// Both layouts list the same eleven ids here, from target_payment to ta_gain_loss.
            /// None of them depends on finance or lease.
            /// </summary>
            public List<string> ColumnsOnlyExtendedTgtAcquisition { get; set; }

            /// <summary>
            /// Columns that apply only when both conditions in the name hold, such as finance
            /// together with extended target/acquisition.
            /// </summary>
            public List<string> ColumnsFinanceAndExtendedTgtAcquisition { get; set; }
            /// <summary>
            /// Both layouts list five ids here: ta_residualvalue, ta_residual_change,
            /// ta_acquisitionfee, ta_acquisitionfee_change and ta_rv_risk. The finance counterpart
            /// holds two, ta_lenderfee and ta_lenderfee_change.
            /// </summary>
            public List<string> ColumnsLeaseAndExtendedTgtAcquisition { get; set; }
        }

        /// <summary>
        /// Visibility is 1 and Order runs from 1 to 43 for every entry in mScopeReportColumnsJSON.
        /// </summary>
        public class mScopeReportDefaultColumn
        {
            /// <summary>
            /// The id is lowercase with underscores, as used in the layout lists. For example
            /// 'mnumber' here pairs with the 'mnumber' entry in ColumnsGeneral.
            /// </summary>
            public string id { get; set; }
            /// <summary>
            /// Unlike id, this text may contain spaces and punctuation. For example id 'mnumber'
            /// has Description 'M.Number' and id 'ta_gain_loss' has 'TA Gain/Loss'.
            /// </summary>
            public string Description { get; set; }
            /// <summary>
            /// Deserialized from the JSON but never read inside this class.
            /// </summary>
            public int Visibility { get; set; }
            /// <summary>
            /// Order values follow this list's sequence, not the sequence of any layout list. For
            /// example 'pvi' is 19th here but 16th in ColumnsGeneral.
            /// </summary>
            public int Order { get; set; }
        }
        #endregion

        /// <summary>
        /// Stays null until init runs with a non-empty ReportName.
        /// </summary>
        private mScopeReportColumnsModel reportColumns;

        #region "Constructors"

        /// <summary>
        /// ReportName is still empty while the constructor runs, so init loads nothing here. Set
        /// ReportName and call init again to load the layout.
        /// </summary>
        public ComposerExcelReport(NLog.Logger logger)
        {
            // This overwrites the class logger from the field initializer. Passing null leaves the
            // field null.
            this.logger = logger;
            // ReportName still holds its initializer value "" at this point, so the guard in init
            // skips all parsing. reportColumns and reportHeadersModel remain null after
            // construction.
            init();
        }

        /// <summary>
        /// Does nothing when ReportName is null or empty. If no layout has that name,
        /// reportHeadersModel is null.
        /// </summary>
        public void init()
        {
            // A null or "" ReportName skips the parsing. Any reportColumns and reportHeadersModel
            // from an earlier call are then left as they were, not cleared.
            if (!string.IsNullOrEmpty(ReportName))
            {
                // Both layouts are parsed on every init call that passes the guard, even though
                // only one is kept in reportHeadersModel. The full list stays reachable through
                // reportColumns.
                List<ReportHeadersModel> ReportColumnsByTypes = JsonConvert.DeserializeObject<List<ReportHeadersModel>>(ReportColumnsByType);
                // The default titles do not depend on ReportName. Parsing them here keeps
                // reportColumns complete, so it holds both lists together.
                List<mScopeReportDefaultColumn> mScopeReportColumns = JsonConvert.DeserializeObject<List<mScopeReportDefaultColumn>>(mScopeReportColumnsJSON);
                // Each qualifying init call replaces reportColumns with freshly parsed lists.
                // Anything a caller changed in the earlier lists is not carried over.
                reportColumns = new mScopeReportColumnsModel
                {
                    ReportColumnsByTypes = ReportColumnsByTypes,
                    mScopeReportDefaultColumns = mScopeReportColumns
                };
                // The name must match exactly, including case.
                reportHeadersModel = ReportColumnsByTypes.FirstOrDefault(x => x.ReportName.Equals(ReportName));
            }
        }


        /// <summary>
        /// Parses both JSON strings again on every call, so each caller gets its own lists.
        /// </summary>
        public virtual mScopeReportColumnsModel getHeadersAll()
        {
            // This does not use ReportName, reportColumns or reportHeadersModel, so it gives the
            // same result before or after init. It also gives the same result whatever ReportName
            // holds.
            List<ReportHeadersModel> ReportColumnsByTypes = JsonConvert.DeserializeObject<List<ReportHeadersModel>>(ReportColumnsByType);
            // These lists are parsed fresh on each call, so changing them does not affect init or
            // reportColumns. The reverse also holds.
            List<mScopeReportDefaultColumn> mScopeReportColumns = JsonConvert.DeserializeObject<List<mScopeReportDefaultColumn>>(mScopeReportColumnsJSON);
            // Because the method is virtual, a derived class can return other column sets without
            // changing init, which always reads the two string fields. Those fields are public and
            // not readonly, so assigning new JSON to them changes what both methods parse on their
            // next call.
            return new mScopeReportColumnsModel
            {
                ReportColumnsByTypes = ReportColumnsByTypes,
                mScopeReportDefaultColumns = mScopeReportColumns
            };
        }

        #endregion "Constructors"



    }
}
