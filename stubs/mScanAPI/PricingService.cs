// Stand-in for the pricing service (mScanAPI), which cannot be had here: a small HTTP server on the
// address in its setting mScanAPI.UrlREST. It answers the three calls mScope makes,
// ?mScanAPIRequestToMARSE/, ?mscopebatch/ and ?mScopeRunScan/ (each followed by
// {partner}/{account}), and computes every answer from the request it gets.
//
// The partner request (mScopeRequest.mScanAPIRequest, mScopeRunScanRequest.Request) is a JSON
// object: creditScore, annualMileage and Term (a number or an array each), Vehicle (a vehicle with
// MarseRequestVehicle's fields), and for ?mScopeRunScan/ also scanMode and Cash.
using MARSE.Core;
using mScope.Core;
using mScope.Core.Response;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace mScanAPI
{
    public class PricingService
    {
        static void Main(string[] args)
        {
            string url = ConfigurationManager.AppSettings["mScanAPI.UrlREST"];
            using (Start(url))
            {
                Console.WriteLine($"mScanAPI stand-in listening on {url}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Listens on url and answers each call on its own task until the listener is closed.
        /// </summary>
        public static HttpListener Start(string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Task.Run(() => Answer(context));
                }
            });
            return listener;
        }

        /// <summary>
        /// The call is the query's first segment; an unknown call gets 404, a body that does not
        /// fit the call gets 400 with the error's message.
        /// </summary>
        static void Answer(HttpListenerContext context)
        {
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                object answer;
                switch (context.Request.Url.Query.TrimStart('?').Split('/')[0])
                {
                    case "mScanAPIRequestToMARSE":
                        answer = ToMarse(JObject.Parse(body));
                        break;
                    case "mscopebatch":
                        answer = Batch(JsonConvert.DeserializeObject<mScopeRequest>(body));
                        break;
                    case "mScopeRunScan":
                        answer = RunScan(JsonConvert.DeserializeObject<mScopeRunScanRequest>(body));
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        return;
                }
                Write(context, "application/json", JsonConvert.SerializeObject(answer));
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                Write(context, "text/plain", e.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }

        static void Write(HttpListenerContext context, string contentType, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }

        static int[] Numbers(JToken token)
        {
            if (token == null)
                return new int[0];
            return token.Type == JTokenType.Array ? token.ToObject<int[]>() : new[] { token.ToObject<int>() };
        }

        static MarseRequest ToMarse(JObject partner)
        {
            return new MarseRequest()
            {
                callTimeStampLocalTimeZone = DateTime.Now,
                creditScore = Numbers(partner["creditScore"]),
                Lease = new MarseRequestLease() { annualMileage = Numbers(partner["annualMileage"]) },
                Term = Numbers(partner["Term"]),
                Vehicle = partner["Vehicle"]?.ToObject<MarseRequestVehicle>()
            };
        }

        /// <summary>
        /// The lender set's names, and with includeCaptive the vehicle's captive lender
        /// "{Make} Financial"; a lender whose name starts with the vehicle's make is its captive.
        /// </summary>
        static IEnumerable<string> Lenders(mScopeLender lenders, MarseRequestVehicle vehicle)
        {
            var names = lenders?.Lender ?? new string[0];
            return lenders?.includeCaptive == true ? names.Concat(new[] { vehicle.Make + " Financial" }).Distinct() : names;
        }

        /// <summary>
        /// One lender's program for a vehicle and term. The lender's rate and residual come from its
        /// name (the same on every call), the term, the credit score, the annual mileage and
        /// whether it is the captive. Lease: money factor, residual percent of MSRP, the
        /// acquisition fee rolled into the cap cost. Finance: APR and loan amortisation.
        /// </summary>
        static mScopeProgramInfo Price(string lender, MarseConstants.ScanModeEnum scanMode, mScopeRequestVehicle vehicle, int term, MarseRequest request)
        {
            int step = lender.Aggregate(0, (sum, c) => (sum * 31 + c) % 997) % 9;
            bool captive = !string.IsNullOrEmpty(vehicle.Make) && lender.StartsWith(vehicle.Make, StringComparison.OrdinalIgnoreCase);
            int score = request?.creditScore?.FirstOrDefault() ?? 0;
            int creditTier = score >= 720 ? 0 : score >= 660 ? 1 : 2;
            double value = (vehicle.desiredValue != 0 ? vehicle.desiredValue : vehicle.totalMSRP) - vehicle.Cash;
            var program = new mScopeProgramInfo()
            {
                Lender = lender,
                Legend = captive ? mScopeLegend.Captive : mScopeLegend.NonCaptive,
                calcType = MarseConstants.CalcTypeEnum.S,
                programCode = $"{scanMode.ToString().ToUpper()[0]}{term}-{step}",
                programDescription = $"{lender} {scanMode} {term} months"
            };
            if (scanMode == MarseConstants.ScanModeEnum.Lease)
            {
                int mileage = request?.Lease?.annualMileage?.FirstOrDefault() ?? 0;
                program.Rate = Math.Round(0.0010 + step * 0.0001 + term / 12 * 0.00005 + creditTier * 0.0004 - (captive ? 0.0003 : 0), 5);
                program.Residual = 74 - term / 2 + step % 5 + (captive ? 2 : 0) + (mileage > 0 ? (12000 - mileage) / 1000 : 0);
                program.AcqFee = 595 + step % 4 * 100;
                double capCost = value + program.AcqFee;
                double residual = vehicle.totalMSRP * program.Residual / 100;
                program.Payment = Math.Round((capCost - residual) / term + (capCost + residual) * program.Rate, 2);
            }
            else
            {
                program.Rate = 3.9 + step * 0.25 + term / 12 * 0.25 + creditTier * 2 - (captive ? 1.5 : 0);
                double monthly = program.Rate / 1200;
                program.Payment = Math.Round(value * monthly / (1 - Math.Pow(1 + monthly, -term)), 2);
            }
            return program;
        }

        static mScopeProgramInfo Best(mScopeLender lenders, mScopeRequest request, mScopeRequestVehicle vehicle, int term)
        {
            return Lenders(lenders, vehicle).Select(l => Price(l, request.scanMode, vehicle, term, request.Request))
                .OrderBy(p => p.Payment).FirstOrDefault();
        }

        /// <summary>
        /// Per term, each tracked vehicle with its best tracked-lender program and each of its
        /// compareTo vehicles with the best compared-lender program and the spread against it.
        /// </summary>
        static mScopeResponse Batch(mScopeRequest request)
        {
            var tracked = request.trackVehicle ?? new mScopeRequestVehicle[0];
            var terms = (request.Request?.Term ?? new int[0]).Select(term => new mScopeTermResponse()
            {
                Term = term,
                Item = tracked.Select(t =>
                {
                    var best = Best(request.trackLender, request, t, term);
                    return new mScopeVehicleResponse()
                    {
                        itemId = t.itemId,
                        id = t.id,
                        programInfo = best,
                        compareTo = t.compareTo?.Select(c =>
                        {
                            var compared = Best(request.compareLender, request, c, term);
                            double? spread = best == null || compared == null ? (double?)null : Math.Round(compared.Payment - best.Payment, 2);
                            return new mScopeVehicleResponse()
                            {
                                itemId = c.itemId,
                                id = c.id,
                                programInfo = compared,
                                Spread = spread,
                                SpreadPct = spread == null || best.Payment == 0 ? null : (double?)Math.Round(spread.Value / best.Payment * 100, 2)
                            };
                        }).ToArray()
                    };
                }).ToArray()
            }).ToArray();
            var vehicles = tracked.Concat(tracked.SelectMany(t => t.compareTo ?? new mScopeRequestVehicle[0]));
            return new mScopeResponse()
            {
                Success = true,
                Market = Market(request.ZIP),
                Term = terms,
                Vehicle = vehicles.GroupBy(v => v.id).Select(g => Data(g.First())).ToArray()
            };
        }

        /// <summary>
        /// The market of the ZIP's first digit.
        /// </summary>
        static MarseConstants.LegacyMarketEnum Market(int zip)
        {
            int digit = zip / 10000;
            if (digit <= 1)
                return MarseConstants.LegacyMarketEnum.Northeast;
            if (digit <= 3)
                return MarseConstants.LegacyMarketEnum.Southeast;
            if (digit <= 6)
                return MarseConstants.LegacyMarketEnum.Midwest;
            return digit == 7 ? MarseConstants.LegacyMarketEnum.Southwest : MarseConstants.LegacyMarketEnum.West;
        }

        static mScopeVehicleData Data(MarseRequestVehicle v)
        {
            bool truck = v.isTruck || v.isSUV || v.isVAN || v.isMiniVAN;
            return new mScopeVehicleData()
            {
                id = v.id,
                msCode = v.MSCode,
                Year = v.Year.ToString(),
                Make = v.Make,
                Model = v.Model,
                Description = v.Description,
                modelNumber = v.modelNumber,
                MSRP = v.totalMSRP,
                vehicleClass = truck ? "Truck" : "Car",
                vehicleCategory = v.isSUV ? "SUV" : v.isMiniVAN ? "Minivan" : v.isVAN ? "Van" : v.isTruck ? "Pickup" : "Car"
            };
        }

        /// <summary>
        /// Per term, one program per tracked lender for the partner request's vehicle, ranked by
        /// payment, with its spread against targetPayment when one is given.
        /// </summary>
        static mScopeRunScanResponse RunScan(mScopeRunScanRequest request)
        {
            var marse = ToMarse(request.Request);
            var vehicle = new mScopeRequestVehicle() { Cash = request.Request["Cash"]?.ToObject<double>() ?? 0 };
            vehicle.Assign(marse.Vehicle ?? new MarseRequestVehicle());
            var scanMode = request.Request["scanMode"]?.ToObject<MarseConstants.ScanModeEnum>() ?? MarseConstants.ScanModeEnum.Lease;
            return new mScopeRunScanResponse()
            {
                Term = marse.Term.Select(term => new mScopeScanTerm()
                {
                    Term = term,
                    Program = Lenders(request.trackLender, vehicle).Select(l => Price(l, scanMode, vehicle, term, marse))
                        .OrderBy(p => p.Payment).Select((p, i) => new mScopeScanProgram()
                        {
                            id = i + 1,
                            Rank = i + 1,
                            Code = p.programCode,
                            lenderName = p.Lender,
                            AcquisitionFee = p.AcqFee,
                            Payment = p.Payment,
                            Spread = request.targetPayment.HasValue ? Math.Round(p.Payment - request.targetPayment.Value, 2) : 0,
                            originalResidualPct = p.Residual,
                            residualPct = p.Residual,
                            Rate = p.Rate
                        }).ToArray()
                }).ToArray()
            };
        }
    }
}
