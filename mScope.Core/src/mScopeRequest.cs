/*
 * Request types for an mScope run. The request holds the ZIP, an inner MarseRequest, tracked and
 * compared lenders, tracked vehicles and process parameters, plus raw JSON objects. The vehicle
 * type extends the base request vehicle with an item id, a desired value, cash, and a list of
 * vehicles to compare against. Assign copies the base fields from another vehicle into it.
 */
using MARSE.Core;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace mScope.Core
{
    public class mScopeRequest
    {
        public int ZIP { get; set; }
        public MarseRequest Request { get; set; }
        public MarseConstants.ScanModeEnum scanMode { get; set; }
        public mScopeLender trackLender { get; set; }
        public mScopeLender compareLender { get; set; }
        public mScopeRequestVehicle[] trackVehicle { get; set; }
        public mScopeParameters processParams { get; set; }
        public JObject mScanAPIRequest { get; set; }
        public JArray Vehicle { get; set; }
    }

    public class mScopeRequestVehicle : MarseRequestVehicle
    {
        public int itemId { get; set; }
        public double desiredValue { get; set; }
        public double Cash { get; set; }
        public mScopeRequestVehicle[] compareTo { get; set; }

        /// <summary>
        /// Overwrites this vehicle's base fields from v and leaves itemId, desiredValue, Cash and
        /// compareTo untouched; a null v changes nothing. Scalar fields are assigned directly,
        /// while usedValue and Equipment are rebuilt into new element objects, so later edits to
        /// them don't reach v.
        /// </summary>
        public void Assign(MarseRequestVehicle v)
        {
            if (v == null)
                return;
            id = v.id;
            Year = v.Year;
            yearDisplay = v.yearDisplay;
            makeId = v.makeId;
            isDomestic = v.isDomestic;
            isTruck = v.isTruck;
            isSUV = v.isSUV;
            isVAN = v.isVAN;
            isMiniVAN = v.isMiniVAN;
            isCar = v.isCar;
            baseMSRP = v.baseMSRP;
            totalMSRP = v.totalMSRP;
            MSRPDiscount = v.MSRPDiscount;
            totalDealerCost = v.totalDealerCost;
            VIN = v.VIN;
            gasGuzzlerValue = v.gasGuzzlerValue;
            destinationCharge = v.destinationCharge;
            MSCode = v.MSCode;
            Make = v.Make;
            Model = v.Model;
            isNew = v.isNew;
            currentMileage = v.currentMileage;
            fairMarketValue = v.fairMarketValue;
            isCertifiedPreowned = v.isCertifiedPreowned;
            firstRegistrationDate = v.firstRegistrationDate;
            auctionBlockPrice = v.auctionBlockPrice;
            // Option is assigned as is, without the per-element rebuild used for usedValue and
            // Equipment.
            Option = v.Option;
            isLoanOrDemo = v.isLoanOrDemo;
            engineType = v.engineType;
            Weight = v.Weight;
            grossVehicleWeightRating = v.grossVehicleWeightRating;
            Description = v.Description;
            modelNumber = v.modelNumber;
            EPAMPGHwy = v.EPAMPGHwy;
            EPAMPGCity = v.EPAMPGCity;
            EPAMPGAvg = v.EPAMPGAvg;
            Bore = v.Bore;
            Cylinders = v.Cylinders;
            maxHP = v.maxHP;
            Displacement = v.Displacement;
            Stroke = v.Stroke;
            usedValue = v.usedValue?.Select(f => new UsedVehicleValue()
            {
                Type = f.Type,
                Value = f.Value
            }).ToArray();
            Equipment = v.Equipment?.Select(f => new MarseVehicleAdd()
            {
                id = f.id,
                Cost = f.Cost,
                Price = f.Price,
                Factory = f.Factory,
                Name = f.Name
            }).ToArray();
            // Deductions gets a new array holding the same elements as v's, so replacing an entry
            // in one array doesn't affect the other. A null source stays null.
            Deductions = v.Deductions?.Select(f => f).ToArray();
        }
    }
}
