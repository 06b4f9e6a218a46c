// Stand-in for the maker's pricing library MARSE.Core, which cannot be had here: only the types and
// members that mScope calls, written from their callers.
using System;
using System.Linq;

namespace MARSE.Core
{
    public static class MarseConstants
    {
        public enum ScanModeEnum
        {
            Lease = 0,
            Finance = 1
        }
        public enum CalcTypeEnum
        {
            S,
            L,
            I,
            ADO,
            Cap,
            Moneyfactor,
            ACQ
        }
        public enum LegacyMarketEnum
        {
            Northeast,
            Southeast,
            Midwest,
            Southwest,
            West
        }
    }

    /// <summary>
    /// Working state of one scan; carried with a program but not serialized.
    /// </summary>
    public class ScanContext
    {
    }

    /// <summary>
    /// The residual figures of one priced deal.
    /// </summary>
    public class Deal
    {
        public double OriginalResidual { get; set; }
        public double BaseResidual { get; set; }
        public double ResidualMileageAdjustmentPct { get; set; }
        public double Residual { get; set; }
        public double AdjustedMSRP { get; set; }
    }

    public class MarseRequestLease
    {
        public int[] annualMileage { get; set; }
    }

    public class MarseRequest
    {
        public DateTime callTimeStampLocalTimeZone { get; set; }
        public int[] creditScore { get; set; }
        public MarseRequestLease Lease { get; set; }
        public MarseRequestVehicle Vehicle { get; set; }
        /// <summary>
        /// The terms, in months, to price.
        /// </summary>
        public int[] Term { get; set; }
    }

    public class UsedVehicleValue
    {
        public string Type { get; set; }
        public double Value { get; set; }
    }

    public class MarseVehicleAdd
    {
        public int id { get; set; }
        public double Cost { get; set; }
        public double Price { get; set; }
        public bool Factory { get; set; }
        public string Name { get; set; }
    }

    public class MarseVehicleDeduction
    {
    }

    public class MarseRequestVehicle
    {
        public int id { get; set; }
        public int Year { get; set; }
        public string yearDisplay { get; set; }
        public int makeId { get; set; }
        public bool isDomestic { get; set; }
        public bool isTruck { get; set; }
        public bool isSUV { get; set; }
        public bool isVAN { get; set; }
        public bool isMiniVAN { get; set; }
        public bool isCar { get; set; }
        public double baseMSRP { get; set; }
        public double totalMSRP { get; set; }
        public double MSRPDiscount { get; set; }
        public double totalDealerCost { get; set; }
        public string VIN { get; set; }
        public double gasGuzzlerValue { get; set; }
        public double destinationCharge { get; set; }
        public string MSCode { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public bool isNew { get; set; }
        public int currentMileage { get; set; }
        public double fairMarketValue { get; set; }
        public bool isCertifiedPreowned { get; set; }
        public DateTime? firstRegistrationDate { get; set; }
        public double auctionBlockPrice { get; set; }
        public string Option { get; set; }
        public bool isLoanOrDemo { get; set; }
        public string engineType { get; set; }
        public double Weight { get; set; }
        public double grossVehicleWeightRating { get; set; }
        public string Description { get; set; }
        public string modelNumber { get; set; }
        public double EPAMPGHwy { get; set; }
        public double EPAMPGCity { get; set; }
        public double EPAMPGAvg { get; set; }
        public double Bore { get; set; }
        public int Cylinders { get; set; }
        public double maxHP { get; set; }
        public double Displacement { get; set; }
        public double Stroke { get; set; }
        public UsedVehicleValue[] usedValue { get; set; }
        public MarseVehicleAdd[] Equipment { get; set; }
        public MarseVehicleDeduction[] Deductions { get; set; }
    }

    public static class MarseRequestVehicleDeepCopy
    {
        /// <summary>
        /// Copies every base field of src into dst, with new arrays and new used-value and
        /// equipment elements.
        /// </summary>
        public static void deepCopy(MarseRequestVehicle src, MarseRequestVehicle dst)
        {
            if (src == null || dst == null)
                return;
            foreach (var p in typeof(MarseRequestVehicle).GetProperties())
                p.SetValue(dst, p.GetValue(src));
            dst.usedValue = src.usedValue?.Select(f => new UsedVehicleValue() { Type = f.Type, Value = f.Value }).ToArray();
            dst.Equipment = src.Equipment?.Select(f => new MarseVehicleAdd() { id = f.id, Cost = f.Cost, Price = f.Price, Factory = f.Factory, Name = f.Name }).ToArray();
            dst.Deductions = src.Deductions?.ToArray();
        }
    }

    public static class MarseRequestDeepCopy
    {
        public static MarseRequest deepCopy(this MarseRequest src)
        {
            if (src == null)
                return null;
            var vehicle = src.Vehicle == null ? null : new MarseRequestVehicle();
            MarseRequestVehicleDeepCopy.deepCopy(src.Vehicle, vehicle);
            return new MarseRequest()
            {
                callTimeStampLocalTimeZone = src.callTimeStampLocalTimeZone,
                creditScore = src.creditScore?.ToArray(),
                Lease = src.Lease == null ? null : new MarseRequestLease() { annualMileage = src.Lease.annualMileage?.ToArray() },
                Vehicle = vehicle,
                Term = src.Term?.ToArray()
            };
        }
    }
}
