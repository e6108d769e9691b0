/*
 * Reprices one customer's mobile traffic for a period, or every customer's unpriced traffic if no
 * customer is given, and writes the results as BillingTraffic rows. The first phase walks the
 * agreements in the period. It adds up each user's bucket items into call-minute and SMS
 * allowances. It stores a month bucket in the user's RavenDB BucketUsage document, with usage
 * counted from traffic that was already priced. The second phase pages through billing call
 * records, fills in missing numbers and roaming region, parses both parties with libphonenumber,
 * gets a debit from the price calculator and saves or updates a traffic row. The third phase
 * prices SMS and MMS records the same way. The two allowance dictionaries are shared by all three
 * phases, so calls and SMS draw down the totals built in the first phase.
 */
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Core.Types;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.RavenDb;
using CloudDAL.Adapter54.EntityClasses;
using holonsoft.FluentDateTime.DateTime;
using Microsoft.Extensions.Logging;
using PhoneNumbers;
using SD.LLBLGen.Pro.LinqSupportClasses;
using System.Collections.Generic;

namespace Lantelin.Cloud.Lib.Job.Billing;

public partial class RePrice
{
	/// <summary>
	/// A null CustomerId means all customers. A null Start becomes the first day of the previous
	/// month at 00:00, and a null End becomes the end of the last day of the current month. Run in
	/// the middle of March, that gives February 1st to March 31st. The bucket month is always taken
	/// from End.
	/// </summary>
	private async Task RePriceCallsAndSms(int? CustomerId, DateTime? Start, DateTime? End, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();

		if (Start == null)
			Start = DateTime.Now.PreviousMonth().FirstDayOfMonth().BeginningOfDay();

		if (End == null)
			End = DateTime.Now.LastDayOfMonth().EndOfDay();

		_logger.LogInformation($"Repriceing for CustomerId: {CustomerId}");

		// The flag is cleared only on the normal path at the end of the method; the early returns
		// on cancellation leave it as it is.
		_processing = true;

		// Matches agreements that overlap the period: they start on or before End and are
		// open-ended or end after Start. AgreementProduct is prefetched because its BucketId is
		// read for every agreement below.
		var result = await _unitiService.GetAll<AgreementEntity>(_ => (_.CustomerId == CustomerId || CustomerId == null) && _.FromDate <= End && (_.ToDate == null || _.ToDate > Start), p => p.Prefetch(_ => _.AgreementProduct));
		var agreementList = result?.Data.ToList();

		// Both dictionaries are keyed by UserId, and a null user becomes key 0. maxVolym holds the
		// SMS allowance and maxMinutesVolym the call-minute allowance. They are built up here and
		// decremented later as traffic is counted as included in the package.
		Dictionary<int, decimal> maxVolym = new();
		Dictionary<int, decimal> maxMinutesVolym = new();

		_logger.LogInformation("Start Call Repriceing");

		try
		{
			foreach (var serv in agreementList.Where(_ => CustomerId == null || _.CustomerId == CustomerId && _.FromDate <= End && (_.ToDate == null || _.ToDate > Start)))
			{
				// TryAdd leaves an existing total alone, so a user with two agreements gets both
				// buckets added together rather than the second replacing the first.
				maxVolym.TryAdd(serv.UserId!.GetValueOrDefault(), 0);
				maxMinutesVolym.TryAdd(serv.UserId!.GetValueOrDefault(), 0);

				var bucketItems = await _unitiService.GetAll<BucketItemEntity>(_ => _.BucketId == serv.AgreementProduct!.BucketId);

				foreach (var item in bucketItems?.Data)
				{
					// Only Vol items count as call minutes and only "SMS" items count as SMS; any
					// other item type is ignored. A null MaxVolym adds 0.
					if (item.ItemType == ServiceType.Vol.ToString())
					{
						maxMinutesVolym[serv.UserId!.GetValueOrDefault()] += item.MaxVolym ?? 0;
					}

					if (item.ItemType == "SMS")
					{
						maxVolym[serv.UserId!.GetValueOrDefault()] += item.MaxVolym ?? 0;
					}
				}

				// Each user has one usage document, and a new one gets the id
				// BucketUsages/{UserId}.
				var bucketUsage = RavenService.Get<BucketUsage>(_ => _.UserId == serv.UserId);

				if (bucketUsage == null)
				{
					bucketUsage = new BucketUsage();
					bucketUsage.Id = $"BucketUsages/{serv.UserId}";
					bucketUsage.CustomerId = serv.CustomerId;
					bucketUsage.UserId = serv.UserId.GetValueOrDefault();
					RavenService.StoreEntity(bucketUsage);
				}

				if (bucketUsage.BucketAvalables == null)
				{
					bucketUsage.BucketAvalables = new List<BucketAvalable>();
				}

				// There is one bucket per month and year, picked from End; with End in March the
				// bucket has Month 3.
				var bucket = bucketUsage.BucketAvalables.FirstOrDefault(_ => _.Month == End.Value.Month && _.Year == End.Value.Year);

				if (bucket == null)
				{
					// The decimal totals are cast to int, which drops any fraction. The totals are
					// cumulative per user, so a second agreement for the same user reaches the
					// else branch and overwrites the bucket with the larger sum.
					bucket = new()
					{
						Month = End.Value.Month,
						Year = End.Value.Year,
						MaxCallMinutes = (int)maxMinutesVolym[serv.UserId.GetValueOrDefault()],
						MaxSMS = (int)maxVolym[serv.UserId.GetValueOrDefault()],
					};

					bucketUsage.BucketAvalables.Add(bucket);
				}
				else
				{
					bucket.MaxCallMinutes = (int)maxMinutesVolym[serv.UserId.GetValueOrDefault()];
					bucket.MaxSMS = (int)maxVolym[serv.UserId.GetValueOrDefault()];
					// Used minutes are reset and recounted from scratch below, so running this
					// again does not add the same calls twice. UsedSMS is assigned outright
					// further down.
					bucket.UsedCallMinutes = 0;
				}

				// Counts the End month's calls already marked as included in the package, leaving
				// out the MEX, SMS and MMS product ids.
				var calls = await _unitiService.GetAll<BillingTrafficEntity>(_ =>
						_.StartDate >= End.Value.BeginningOfMonth().BeginningOfDay() &&
						_.StartDate <= End.Value.EndOfMonth().EndOfDay() &&
						_.UserId == serv.UserId &&
						_.PriceIncludedInPackage == true &&
						(_.ProductId != (short)PriceCalculator.CallType.MEX && _.ProductId != (short)PriceCalculator.CallType.SMS && _.ProductId != (short)PriceCalculator.CallType.MMS));

				foreach (var call in calls?.Data)
				{
					// Calls without a duration add nothing. Each call is rounded up on its own: 60
					// seconds counts as 1 minute and 61 seconds as 2.
					if (call.Duration.HasValue)
					{
						// roundup to next minute
						bucket.UsedCallMinutes += (int)Math.Ceiling(TimeSpan.FromSeconds(call.Duration.Value).TotalMinutes);
					}
				}

				// SMS usage is the number of SMS or MMS rows in the month with a price of exactly
				// zero, whatever their PriceIncludedInPackage flag. A null count result stores 0.
				var smscount = await _unitiService.Count<BillingTrafficEntity>(_ =>
				_.StartDate >= End.Value.BeginningOfMonth().BeginningOfDay() &&
				_.StartDate <= End.Value.EndOfMonth().EndOfDay() &&
				_.UserId == serv.UserId &&
				_.Price == (double)0 &&
				(_.ProductId == (short)PriceCalculator.CallType.SMS || _.ProductId == (short)PriceCalculator.CallType.MMS));

				bucket.UsedSMS = smscount?.Data ?? 0;

				// The document is written after every agreement, so a user with several agreements
				// is upserted once per agreement.
				RavenService.Upsert(bucketUsage);

				// Cancellation is checked after each agreement, and it returns from the whole
				// method, so neither pricing phase runs.
				if (token.IsCancellationRequested)
				{
					_logger.LogInformation("IsCancellationRequested");
					return;
				}
			}
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex.Message);
			throw;
		}

		// currentPricingCall holds the call or SMS being processed and the number conversions
		// tried, and it is passed to the error log when pricing fails.
		PhoneNumberUtil phoneNumberUtil = PhoneNumberUtil.GetInstance();
		string currentPricingCall = "";

		#region PriceCalls
		try
		{
			var progressBar = progressBarFactory.Create("Calls");

			// For a single customer, every call in the range is repriced whether or not it was
			// priced before. For all customers, only calls with IsPriced null are included. The
			// count only drives the progress bar and the loop's end.
			var billingCallCount = await _unitiService.Count<BillingCallEntity>(_ => _.CustomerId != null &&
			(_.CustomerId == CustomerId || CustomerId == null && _.IsPriced == null) &&
			_.StartCall >= Start &&
			_.StartCall <= End);

			int? count = billingCallCount?.Data;
			// This is the progress share of one call: with 2000 calls each call adds 0.05.
			double percent = 100.0d / count.GetValueOrDefault();
			// Pages are fetched 500 at a time with ids above the highest id seen so far, so rows
			// that are saved during the loop are not read again.
			int lastBillingCallId = 0;
			double progress = 0;
			do
			{
				var billingCalls = await _unitiService.GetAll<BillingCallEntity>(_ => _.CustomerId != null && _.BillingCallId > lastBillingCallId &&
				(_.CustomerId == CustomerId || CustomerId == null && _.IsPriced == null) &&
				_.StartCall >= Start &&
				_.StartCall <= End, null, 500);

				var billingCallList = billingCalls?.Data;

				// An empty page forces progress to 100, which ends the do-while even if fewer
				// calls than counted were seen.
				if (billingCallList.Count == 0)
				{
					progress = 100.0d;
				}
				else
				{
					lastBillingCallId = billingCallList.Max(_ => _.BillingCallId);
				}

				// Within a page, calls are handled in start-time order, so the minute allowance is
				// used up in that order.
				foreach (var call in billingCallList.OrderBy(_ => _.StartCall))
				{
					try
					{
						// Progress moves before the skip checks, so calls that are skipped still
						// count toward 100.
						progress += percent;
						if (progress > 100.0d)
						{
							progress = 100.0d;
						}

						progressBar.SetValue(progress);

						if (!call.CustomerId.HasValue)
						{
							continue;
						}

						// Terminating records with zero cost are only stamped as priced and never
						// get a traffic row.
						if (call.SubRecordType == "MTC" && call.Cost == 0)
						{
							call.IsPriced = DateTime.Now;
							if (call.IsDirty)
							{
								await _unitiService.Save(call, false, true, false, "System");
							}
							continue;
						}

						// Replace strips every "46", so "46" or "4646" counts as empty. In that
						// case the number is taken from the MSISDN of the service that was active
						// for the IMSI at the call's start.
						if (string.IsNullOrEmpty(call.A_Party_Number.Replace("46", "")) && !string.IsNullOrEmpty(call.A_Party_Imsi))
						{
							var ser = await _unitiService.Get<ServiceEntity>(_ => _.Imsi == call.A_Party_Imsi && _.FromDate < call.StartCall && (_.ToDate == null || _.ToDate > call.StartCall));
							var serviceEntity = ser?.Data;

							if (serviceEntity != null)
							{
								call.A_Party_Number = serviceEntity.Msisdn;
								if (call.IsDirty)
								{
									await _unitiService.Save(call, false, true, false, "System");
								}
							}
						}

						if (string.IsNullOrEmpty(call.B_Party_Number.Replace("46", "")) && !string.IsNullOrEmpty(call.B_Party_Imsi))
						{
							var ser = await _unitiService.Get<ServiceEntity>(_ => _.Imsi == call.B_Party_Imsi && _.FromDate < call.StartCall && (_.ToDate == null || _.ToDate > call.StartCall));
							var serviceEntity = ser?.Data;

							if (serviceEntity != null)
							{
								call.B_Party_Number = serviceEntity.Msisdn;
								if (call.IsDirty)
								{
									await _unitiService.Save(call, false, true, false, "System");
								}
							}
						}

						// The region is looked up in two steps: carrier PLMN id to country, then
						// country to region in the roaming cost table. The country is stored even
						// if no region is found.
						if (call.Roaming && call.RoamingRegion == null)
						{
							var roamingPlmn = await _unitiService.Get<RoamingPlmnidEntity>(_ => _.Plmnid == call.FromCarrier);
							var roamingPlmnid = roamingPlmn?.Data;

							if (roamingPlmnid != null)
							{
								call.RoamingCountry = roamingPlmnid.Country;

								var roamingCostEntity = await _unitiService.Get<BillingCostRoamingEntity>(_ => _.Country == roamingPlmnid.Country);

								if (roamingCostEntity?.Data != null)
								{
									call.RoamingRegion = roamingCostEntity.Data.Region;
								}
							}
						}

						currentPricingCall = $"CoreCdrId {call.CoreCdrId} APart: {call.A_Party_Number} BPart: {call.B_Party_Number}";
						#region CallPriceing
						PhoneNumbers.PhoneNumber? aNumberPhoneNumber = null;
						PhoneNumbers.PhoneNumber? bNumberPhoneNumber = null;
						if (!string.IsNullOrEmpty(call.A_Party_Number))
						{
							try
							{
								// The number is first parsed as international. If that fails, a
								// leading "999" is dropped, then "00" becomes "+", a single
								// leading "0" becomes "+46" and anything else gets "+". For
								// example, "08123456" becomes "+468123456". If the converted
								// number is not possible, the A number stays null.
								aNumberPhoneNumber = phoneNumberUtil.Parse("+" + call.A_Party_Number, "SE");
							}
							catch (Exception)
							{
								string aNumberPartConverted = call.A_Party_Number;
								if (aNumberPartConverted.StartsWith("999"))
								{
									aNumberPartConverted = aNumberPartConverted.Substring(3);
								}
								if (aNumberPartConverted.StartsWith("00"))
								{
									aNumberPartConverted = "+" + aNumberPartConverted.Substring(2);
								}
								else if (aNumberPartConverted.StartsWith("0"))
								{
									aNumberPartConverted = "+46" + aNumberPartConverted.Substring(1);
								}
								else
								{
									aNumberPartConverted = "+" + aNumberPartConverted;
								}

								currentPricingCall += $" APart converted: {aNumberPartConverted}";
								if (phoneNumberUtil.IsPossibleNumber(aNumberPartConverted, "SE"))
								{
									aNumberPhoneNumber = phoneNumberUtil.Parse(aNumberPartConverted, "SE");
								}
							}
						}

						if (!string.IsNullOrEmpty(call.B_Party_Number))
						{
							// One leading zero is removed. Then numbers longer than six digits get
							// "+" and shorter ones get "+46". For example, "12345" becomes
							// "+4612345" and "46701234567" becomes "+46701234567".
							string bNumberPartConverted = call.B_Party_Number;
							if (bNumberPartConverted.StartsWith("0"))
							{
								bNumberPartConverted = bNumberPartConverted.Substring(1);
							}

							bNumberPartConverted = bNumberPartConverted.Length > 6 ? "+" + bNumberPartConverted : "+46" + bNumberPartConverted;

							currentPricingCall = $"CoreCdrId {call.CoreCdrId} APart: {call.A_Party_Number} BPart: {bNumberPartConverted}";
							try
							{
								bNumberPhoneNumber = phoneNumberUtil.Parse(bNumberPartConverted, "SE");
							}
							catch
							{
								// On a parse failure the number is cut to 12 characters. If it is
								// still not possible, the A number is parsed instead, and that
								// parse can throw into the per-call catch.
								if (bNumberPartConverted.Length > 12)
								{
									bNumberPartConverted = bNumberPartConverted.Substring(0, 12);
								}

								currentPricingCall += $"Changed BPart to: {bNumberPartConverted}";
								if (phoneNumberUtil.IsPossibleNumber(bNumberPartConverted, "SE"))
								{
									bNumberPhoneNumber = phoneNumberUtil.Parse(bNumberPartConverted, "SE");
								}
								else
								{
									bNumberPhoneNumber = phoneNumberUtil.Parse("+" + call.A_Party_Number, "SE");
								}
							}
						}

						try
						{
							// All call rows with the same start time and numbers are merged into
							// one priced unit, with cost and duration summed. The ids are joined
							// with their subrecord type, so rows 11 and 12 of type MTC give
							// "MTC11,MTC12".
							var sameCalls = await _unitiService.GetAll<BillingCallEntity>(_ => _.StartCall == call.StartCall && _.A_Party_Number == call.A_Party_Number && _.B_Party_Number == call.B_Party_Number);

							var groupedCall = sameCalls?.Data.GroupBy(_ => _.StartCall).Select(_ => new
							{
								Cost = _.Sum(c => c.Cost),
								Duration = _.Sum(c => (double)c.Duration),
								Count = _.Count(),
								CoreCdrIds = string.Join(",", _.Select(c => c.SubRecordType + c.CoreCdrId))
							}).FirstOrDefault();

							BillingTrafficEntity? trafficEntity;

							// The existing row is found by start time, numbers and a CoreCdrId
							// that contains this record's type and id. Every partial record of a
							// group finds the same traffic row, so repricing updates that row
							// instead of adding another.
							var excistingTraffic = await _unitiService.Get<BillingTrafficEntity>(_ => _.StartDate == call.StartCall && _.Anumber == call.A_Party_Number && _.Bnumber == call.B_Party_Number && _.CoreCdrId.Contains(call.SubRecordType + call.CoreCdrId.ToString()));
							trafficEntity = excistingTraffic?.Data;

							PriceCalculator.Debit? debit = null;

							// Roaming calls use the roaming price. Non-roaming calls to a number
							// beginning 467 that belongs to a service active at call time get a
							// zero-fee MEX debit. If neither gives a debit, GetPrice is used with
							// the merged duration and cost.
							if (call.Roaming)
							{
								debit = await priceCalculator.GetRoamingPrice(aNumberPhoneNumber, bNumberPhoneNumber, call);
							}

							if (!call.Roaming && bNumberPhoneNumber != null)
							{
								string number = phoneNumberUtil.Format(bNumberPhoneNumber, PhoneNumberFormat.E164).Replace("+", "");

								if (number.StartsWith("467"))
								{
									var ownService = await _unitiService.Get<ServiceEntity>(_ => _.Msisdn == number && _.FromDate < call.StartCall && (_.ToDate == null || _.ToDate > call.StartCall));

									if (ownService?.Data != null)
									{
										debit = new PriceCalculator.Debit
										{
											StartFee = 0,
											Fee = 0,
											Product = PriceCalculator.CallType.MEX.ToString(),
											ProductId = (short)PriceCalculator.CallType.MEX,
											ProductType = PriceCalculator.CallType.MEX,
											Destination = "MEX",
											NationalCall = true
										};
									}
								}
							}

							if (debit == null)
							{
								debit = await priceCalculator.GetPrice(aNumberPhoneNumber, bNumberPhoneNumber, groupedCall.Duration, groupedCall.Cost.GetValueOrDefault(), call.CustomerId.GetValueOrDefault());
							}

							bool priceIncludedInPackage = false;

							// A call can count against the minutes only if it has a user, is not
							// MEX, is national, and is either not roaming or roaming in EU/EES.
							// The allowance must be strictly greater than the rounded minutes, so
							// with 10 minutes left a 10-minute call is charged. The rounding uses
							// this record's own duration, not the merged one.
							if (call.UserId.HasValue && debit.ProductId != (short)PriceCalculator.CallType.MEX && debit.NationalCall)
							{
								if (!call.Roaming || call.RoamingRegion == "EU/EES")
								{
									if (maxMinutesVolym.ContainsKey(call.UserId.GetValueOrDefault()) && maxMinutesVolym[call.UserId.GetValueOrDefault()] > (decimal)Math.Ceiling(TimeSpan.FromSeconds(call.Duration).TotalMinutes))
									{
										maxMinutesVolym[call.UserId.GetValueOrDefault()] = maxMinutesVolym[call.UserId.GetValueOrDefault()] - (decimal)Math.Ceiling(TimeSpan.FromSeconds(call.Duration).TotalMinutes);
										priceIncludedInPackage = true;
									}
								}
							}

							if (trafficEntity == null)
							{
								trafficEntity = new BillingTrafficEntity();

								// The joined ids are truncated to 100 characters before they are
								// stored.
								trafficEntity.CoreCdrId = groupedCall.CoreCdrIds.Truncate(100, false);
								trafficEntity.CustomerId = call.CustomerId;
								trafficEntity.UserId = call.UserId;
								trafficEntity.Anumber = call.A_Party_Number;
								trafficEntity.Bnumber = call.B_Party_Number;
								trafficEntity.StartDate = call.StartCall;
								trafficEntity.Duration = Convert.ToInt32(groupedCall.Duration);
								trafficEntity.PriceIncludedInPackage = priceIncludedInPackage;

								// Included calls cost nothing. Otherwise the price is fee plus
								// start fee, and VAT is always 25% of that price: 4.00 gives 1.00.
								trafficEntity.Price = priceIncludedInPackage ? 0 : debit.Fee + debit.StartFee;
								trafficEntity.Vat = trafficEntity.Price * 0.25;
								trafficEntity.VatRate = 25;
								trafficEntity.Product = debit.Product;
								trafficEntity.ProductId = debit.ProductId;
								trafficEntity.Destination = debit.Destination;
								trafficEntity.DestinationSpecification = debit.DestinationSpecification;
								trafficEntity.Cost = groupedCall.Cost;
								trafficEntity.LastPriced = DateTime.Now;
								trafficEntity.Fee = Convert.ToDecimal(debit.Fee);
								trafficEntity.StartFee = Convert.ToDecimal(debit.StartFee);
							}
							else
							{
								// The numbers and start date are not rewritten, because they are
								// the values the row was found by.
								trafficEntity.CoreCdrId = groupedCall.CoreCdrIds.Truncate(100, false);
								trafficEntity.CustomerId = call.CustomerId;
								trafficEntity.UserId = call.UserId;
								trafficEntity.PriceIncludedInPackage = priceIncludedInPackage;
								trafficEntity.Price = priceIncludedInPackage ? 0 : debit.Fee + debit.StartFee;
								trafficEntity.Vat = trafficEntity.Price * 0.25;
								trafficEntity.VatRate = 25;
								trafficEntity.Product = debit.Product;
								trafficEntity.ProductId = debit.ProductId;
								trafficEntity.Destination = debit.Destination;
								trafficEntity.DestinationSpecification = debit.DestinationSpecification;
								trafficEntity.Duration = Convert.ToInt32(groupedCall.Duration);
								trafficEntity.Cost = groupedCall.Cost;
								trafficEntity.LastPriced = DateTime.Now;
								trafficEntity.Fee = Convert.ToDecimal(debit.Fee);
								trafficEntity.StartFee = Convert.ToDecimal(debit.StartFee);
							}
							await _unitiService.Save(trafficEntity, false, false, false, "System");

							// IsPriced is stamped only after the traffic row is saved. A call that
							// fails keeps its old IsPriced, so an all-customer run picks it up
							// again.
							call.IsPriced = DateTime.Now;
						}
						catch (Exception ex)
						{
							// A pricing failure is logged with the context text, and processing
							// moves on to the call's own save below.
							_logger.LogError(ex, currentPricingCall);
						}
						#endregion

						// One save writes whatever changed on the call since the earlier saves,
						// such as roaming fields and IsPriced.
						if (call.IsDirty)
						{
							await _unitiService.Save(call, false, false, false, "System");
						}

						aNumberPhoneNumber = null;
						bNumberPhoneNumber = null;
					}
					catch (Exception ex)
					{
						// This catch keeps one bad record, such as a null number reaching Replace,
						// from stopping the page.
						_logger.LogError(ex, currentPricingCall);
					}
				}

			} while (progress < 100.0d && !token.IsCancellationRequested);

			// count is the number counted before the loop, not the number of calls actually
			// processed.
			_logger.LogInformation($"Behandlat {count} samtal");
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, currentPricingCall);
			throw;
		}
		#endregion

		#region PriceSMS
		try
		{
			_logger.LogInformation("Start SMS Repriceing");

			List<BillingSmsEntity>? smsEntityList;

			// SMS records use the same customer and IsPriced rule as calls. They are loaded in one
			// query with no paging or progress bar, and the loop below does not check
			// cancellation.
			var smsCalls = await _unitiService.GetAll<BillingSmsEntity>(_ => (_.CustomerId == CustomerId || CustomerId == null && _.IsPriced == null) &&
			_.CallDate >= Start &&
			_.CallDate <= End);

			smsEntityList = smsCalls?.Data;

			// The steps that fill in numbers from the IMSI and resolve the roaming region repeat
			// the call logic, using CallDate as the time the service must be active.
			foreach (var sms in smsEntityList)
			{
				if (!sms.CustomerId.HasValue)
				{
					continue;
				}

				if (string.IsNullOrEmpty(sms.SrcNumber.Replace("46", "")) && !string.IsNullOrEmpty(sms.A_Party_Imsi))
				{
					var ser = await _unitiService.Get<ServiceEntity>(_ => _.Imsi == sms.A_Party_Imsi && _.FromDate < sms.CallDate && (_.ToDate == null || _.ToDate > sms.CallDate));
					var serviceEntity = ser?.Data;

					if (serviceEntity != null)
					{
						sms.SrcNumber = serviceEntity.Msisdn;
						if (sms.IsDirty)
						{
							await _unitiService.Save(sms, false, true, false, "System");
						}
					}
				}

				if (string.IsNullOrEmpty(sms.DstNumber.Replace("46", "")) && !string.IsNullOrEmpty(sms.B_Party_Imsi))
				{
					var ser = await _unitiService.Get<ServiceEntity>(_ => _.Imsi == sms.B_Party_Imsi && _.FromDate < sms.CallDate && (_.ToDate == null || _.ToDate > sms.CallDate));
					var serviceEntity = ser?.Data;

					if (serviceEntity != null)
					{
						sms.DstNumber = serviceEntity.Msisdn;
						if (sms.IsDirty)
						{
							await _unitiService.Save(sms, false, true, false, "System");
						}
					}
				}

				if (sms.Roaming && sms.RoamingRegion == null)
				{
					var roamingPlmn = await _unitiService.Get<RoamingPlmnidEntity>(_ => _.Plmnid == sms.FromCarrier);
					var roamingPlmnid = roamingPlmn?.Data;

					if (roamingPlmnid != null)
					{
						sms.RoamingCountry = roamingPlmnid.Country;

						var roamingCostEntity = await _unitiService.Get<BillingCostRoamingEntity>(_ => _.Country == roamingPlmnid.Country);

						if (roamingCostEntity?.Data != null)
						{
							sms.RoamingRegion = roamingCostEntity.Data.Region;
						}
					}
				}

				PhoneNumbers.PhoneNumber? aNumberPhoneNumber = null;
				PhoneNumbers.PhoneNumber? bNumberPhoneNumber = null;

				currentPricingCall = $"SMS CoreCdrId {sms.CoreCdrId} APart: {sms.SrcNumber} BPart: {sms.DstNumber}";
				#region SMSPricing
				if (!string.IsNullOrEmpty(sms.SrcNumber))
				{
					try
					{
						// The source number goes through the same fallback conversion as a call's
						// A number.
						aNumberPhoneNumber = phoneNumberUtil.Parse("+" + sms.SrcNumber, "SE");
					}
					catch (Exception)
					{
						string aNumberPartConverted = sms.SrcNumber;
						if (aNumberPartConverted.StartsWith("999"))
						{
							aNumberPartConverted = aNumberPartConverted.Substring(3);
						}
						if (aNumberPartConverted.StartsWith("00"))
						{
							aNumberPartConverted = "+" + aNumberPartConverted.Substring(2);
						}
						else if (aNumberPartConverted.StartsWith("0"))
						{
							aNumberPartConverted = "+46" + aNumberPartConverted.Substring(1);
						}
						else
						{
							aNumberPartConverted = "+" + aNumberPartConverted;
						}

						currentPricingCall += $" APart converted: {aNumberPartConverted}";
						if (phoneNumberUtil.IsPossibleNumber(aNumberPartConverted, "SE"))
						{
							aNumberPhoneNumber = phoneNumberUtil.Parse(aNumberPartConverted, "SE");
						}
					}
				}

				if (!string.IsNullOrEmpty(sms.DstNumber))
				{
					string bNumberPartConverted = sms.DstNumber;

					// A destination with anything other than digits, ignoring "+", is replaced by
					// the source number, or by an empty string if there is none.
					if (!bNumberPartConverted.Replace("+", "").IsDigitsOnly())
						bNumberPartConverted = sms.SrcNumber ?? "";

					// Unlike calls, a leading zero here becomes "+46" rather than being dropped:
					// "08123456" gives "+468123456".
					if (bNumberPartConverted.StartsWith("0"))
					{
						bNumberPartConverted = "+46" + bNumberPartConverted.Substring(1);
					}
					else
					{
						bNumberPartConverted = bNumberPartConverted.Length > 6 ? "+" + bNumberPartConverted : "+46" + bNumberPartConverted;
					}
					try
					{
						bNumberPhoneNumber = phoneNumberUtil.Parse(bNumberPartConverted, "SE");
					}
					catch
					{
						if (bNumberPartConverted.Length > 12)
						{
							bNumberPartConverted = bNumberPartConverted.Substring(0, 12);
						}

						currentPricingCall += " Changed BPart to: " + bNumberPartConverted;
						if (phoneNumberUtil.IsPossibleNumber(bNumberPartConverted, "SE"))
						{
							bNumberPhoneNumber = phoneNumberUtil.Parse(bNumberPartConverted, "SE");
						}
						else
						{
							bNumberPhoneNumber = phoneNumberUtil.Parse("+" + sms.SrcNumber, "SE");
						}
					}
				}

				try
				{
					BillingTrafficEntity? trafficEntity;

					// Existing SMS rows are matched only by CoreCdrId equal to this record's id as
					// a string.
					var excistingTraffic = await _unitiService.Get<BillingTrafficEntity>(_ => _.CoreCdrId == sms.CoreCdrId.ToString());

					trafficEntity = excistingTraffic?.Data;

					PriceCalculator.Debit debit;
					// Roaming SMS use the roaming SMS price, and non-roaming SMS are priced by
					// message length and cost. Every other type is priced as one MMS. A null Cost
					// throws here and is caught below.
					if (sms.Type == "SMS" && sms.Roaming == true)
					{
						debit = await priceCalculator.GetsmsRoamingPrice(aNumberPhoneNumber, bNumberPhoneNumber, sms);
					}
					else if (sms.Type == "SMS" && sms.Roaming == false)
					{
						debit = await priceCalculator.GetsmsPrice(aNumberPhoneNumber, bNumberPhoneNumber, sms.MessageLength, sms.Cost.Value);
					}
					else
					{
						debit = await priceCalculator.GetmmsPrice(aNumberPhoneNumber, bNumberPhoneNumber, 1, sms.Cost.Value);
					}

					bool priceIncludedInPackage = false;

					// The allowance is used in 160-character units, so a 161-character message
					// uses 2. Incoming SMS products are never included, and the remaining
					// allowance must be strictly greater than the units.
					if (!sms.Roaming || sms.RoamingRegion == "EU/EES")
					{
						if (debit.ProductId != (short)PriceCalculator.CallType.SMSI &&
							debit.ProductId != (short)PriceCalculator.CallType.SMSRoamIn &&
							maxVolym.ContainsKey(sms.UserId.GetValueOrDefault()) &&
							maxVolym[sms.UserId.GetValueOrDefault()] > (decimal)Math.Ceiling(sms.MessageLength / 160.0d))
						{
							maxVolym[sms.UserId.GetValueOrDefault()] = maxVolym[sms.UserId.GetValueOrDefault()] - (decimal)Math.Ceiling(sms.MessageLength / 160.0d);
							priceIncludedInPackage = true;
						}
					}

					if (trafficEntity == null)
					{
						trafficEntity = new BillingTrafficEntity();
						trafficEntity.CoreCdrId = sms.CoreCdrId.ToString();
						trafficEntity.CustomerId = sms.CustomerId;
						trafficEntity.UserId = sms.UserId;
						trafficEntity.Anumber = sms.SrcNumber;
						trafficEntity.Bnumber = sms.DstNumber;
						trafficEntity.StartDate = sms.CallDate;
						trafficEntity.Duration = sms.MessageLength;
						trafficEntity.PriceIncludedInPackage = priceIncludedInPackage;

						trafficEntity.Price = priceIncludedInPackage ? 0 : debit.Fee + debit.StartFee;
						trafficEntity.Vat = trafficEntity.Price * 0.25;
						trafficEntity.VatRate = 25;
						trafficEntity.Product = debit.Product;
						trafficEntity.ProductId = debit.ProductId;
						trafficEntity.Destination = debit.Destination;
						trafficEntity.DestinationSpecification = debit.DestinationSpecification;
						trafficEntity.Cost = sms.Cost;
						trafficEntity.LastPriced = DateTime.Now;
						trafficEntity.Fee = Convert.ToDecimal(debit.Fee);
						trafficEntity.StartFee = Convert.ToDecimal(debit.StartFee);
					}
					else
					{
						trafficEntity.CustomerId = sms.CustomerId;
						trafficEntity.UserId = sms.UserId;
						trafficEntity.PriceIncludedInPackage = priceIncludedInPackage;
						trafficEntity.Price = priceIncludedInPackage ? 0 : debit.Fee + debit.StartFee;
						trafficEntity.Vat = trafficEntity.Price * 0.25;
						trafficEntity.VatRate = 25;
						trafficEntity.Product = debit.Product;
						trafficEntity.ProductId = debit.ProductId;
						trafficEntity.Destination = debit.Destination;
						trafficEntity.DestinationSpecification = debit.DestinationSpecification;
						trafficEntity.Cost = sms.Cost;
						trafficEntity.LastPriced = DateTime.Now;
						trafficEntity.Fee = Convert.ToDecimal(debit.Fee);
						trafficEntity.StartFee = Convert.ToDecimal(debit.StartFee);
					}
					// As with calls, IsPriced is set only after the traffic row is saved.
					await _unitiService.Save(trafficEntity, false, false, true, "System");

					sms.IsPriced = DateTime.Now;
				}
				catch (Exception ex)
				{
					// Only the exception message is logged here, without the SMS context string.
					_logger.LogError(ex.Message);
				}
				#endregion

				if (sms.IsDirty)
				{
					await _unitiService.Save(sms, false, false, true, "System");
				}

				aNumberPhoneNumber = null;
				bNumberPhoneNumber = null;
			}

			_logger.LogInformation("Behandlat " + smsEntityList.Count + " SMS");
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex.Message);
			throw;
		}
		#endregion

		// Reached only when all three phases finish without a cancellation return or a rethrow.
		_processing = false;
	}
}
