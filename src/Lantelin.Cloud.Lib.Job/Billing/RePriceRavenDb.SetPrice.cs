/*
 * Reprices stored call records in RavenDB for customers that have agreements for a service inside
 * a date window. SetPrice goes through the service types in a fixed order: SMS, HLR, Voice, Data.
 * For each type it fetches the matching customers from the relational database and runs that
 * type's helper once per customer. Each helper streams the window's records from one session and
 * saves each repriced record through its own new session. A failed record is logged and still
 * saved, and the Hangfire progress bar is updated when one is present.
 */
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.FactoryClasses;
using CloudDAL.Adapter54.HelperClasses;
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Lantelin.Cloud.Lib.Database.Model.Operator;
using Lantelin.Cloud.Lib.Database.RavenDB.Constants;
using Lantelin.Cloud.Lib.Database.RavenDB.Indexes.CDR;
using Lantelin.Cloud.Lib.Job.Models;
using Hangfire;
using Hangfire.Console.Progress;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using PhoneNumbers;
using Lantelin.Cloud.Core.Types;
using Raven.Client.Documents.Session;
using SD.LLBLGen.Pro.ORMSupportClasses;
using SD.LLBLGen.Pro.QuerySpec.Adapter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lantelin.Cloud.Lib.Job.Billing;

public partial class RePriceRavenDb
{
	public async Task SetPrice(
		IJobCancellationToken jobContext,
		ILogger<RePriceRavenDb> logger,
		PerformContext? performContext = null,
		int? CustomerId = null,
		DateTime? Start = null,
		DateTime? End = null,
		DateTime? ReSync = null,
		CancellationToken token = default)
	{
		// The four service checks run one after another inside the task, so all SMS customers
		// finish before any Voice customer starts.
		await Task.Run(async () =>
		{
			await CheckService(ServiceType.SMS);
			await CheckService(ServiceType.HLR);
			await CheckService(ServiceType.Voice);
			await CheckService(ServiceType.Data);

			async Task CheckService(ServiceType ServiceType)
			{
				// HLR has no entry in this map. For HLR the customer query still runs, but
				// TryGetValue then fails and the check returns without pricing anything. Voice and
				// Data share the traffic helper and differ only by the service type passed to it.
				var serviceHelperMap = new Dictionary<ServiceType, Func<CustomerEntity, Task>>
				{
					{ ServiceType.SMS, customer => GetPriceSmsListSessionAndSave(jobContext, logger, performContext, customer.CustomerId, Start, End, token) },
					{ ServiceType.Voice, customer => GetPriceTrafficListSessionAndSave(jobContext, logger, performContext, customer.CustomerId, Start, End, token) },
					{ ServiceType.Data, customer => GetPriceTrafficListSessionAndSave(jobContext, logger, performContext, customer.CustomerId, Start, End, token, ServiceType.Data) },
				};

				var relationPredicateBucket = new RelationPredicateBucket();
				relationPredicateBucket.Relations.Add(CustomerEntity.Relations.AgreementEntityUsingCustomerId, JoinHint.Inner);
				// Both the agreement's DateFrom and its DateTo must fall between Start and End, so
				// only agreements lying wholly inside the window match.
				relationPredicateBucket.PredicateExpression.Add(new FieldBetweenPredicate(AgreementFields.DateFrom, null, Start, End));
				relationPredicateBucket.PredicateExpression.Add(new FieldBetweenPredicate(AgreementFields.DateTo, null, Start, End));
				relationPredicateBucket.PredicateExpression.Add(ServiceFields.Type == ServiceType);
				// Without CustomerId, every customer with a matching agreement and service type is
				// processed.
				if (CustomerId.HasValue)
				{
					relationPredicateBucket.PredicateExpression.Add(CustomerFields.CustomerId == CustomerId.Value);
				}

				var customers = await Dao.FetchCustomerAgreementAndServiceAsync(relationPredicateBucket, logger);
				if (!serviceHelperMap.TryGetValue(ServiceType, out var func))
				{
					return;
				}
				// Customers are handled one at a time. Each call streams the whole window again,
				// because the helper query filters on time and direction but not on the customer.
				foreach (var customer in customers.Value)
				{
					await func(customer);
				}
			}
		}).OnCancelation(jobContext);
	}

	private async Task GetPriceSmsListSessionAndSave(
		IJobCancellationToken jobContext,
		ILogger<RePriceRavenDb> logger,
		PerformContext? performContext = null,
		int? CustomerId = null,
		DateTime? Start = null,
		DateTime? End = null,
		CancellationToken token = default)
	{
		var agreements = await Dao.FetchCustomerAgreementByCustomerIdAsync(CustomerId, ServiceType.SMS, Start, End, logger);

		var services = await Dao.FetchServicesAsync();
		var roamings = await Dao.FetchRoamingsAsync();
		var smsCostRoamings = await Dao.FetchBillingCostRoamingAsync(ServiceType.SMS);

		// performContext is null outside a Hangfire job, so every progress update below is guarded
		// with ?.
		var progressBar = performContext?.WriteProgressBar("0..fetching customers for SMS pricing procedure");

		using var session = RavenDb.DataStore.OpenSession();
		// StartTime uses a half-open window. With Start at midnight on day 1 and End at midnight
		// on day 2, a record at 23:59 on day 1 is included and one at midnight on day 2 is not.
		// Records whose direction is Unknown are never repriced.
		var iter = session
			.Query(new RePriceRavenDbIndex())
			.Statistics(out var smsCallStats)
			.Where(userCallRecord => userCallRecord.StartTime >= Start && userCallRecord.StartTime < End && userCallRecord.Direction != CdrCallDirection.Unknown,
			exact: false)
			.OrderBy(x => x.Created)
			.Include(callRecord => callRecord.UserAccountId)
			.Include(callRecord => callRecord.NetworkProviderId)
			.Include(callRecord => callRecord.GatewayProviderId)
			.Include(callRecord => callRecord.GatewayNetworkProviderId)
			.Include(callRecord => callRecord.OriginalCallId)
			.Include(callRecord => callRecord.RebatedCalls)
			.Statistics(out var statistics);
		// Streamed documents are not tracked by this session. That is why each record below is
		// stored and saved through a separate recordSession.
		var iterator = session.Advanced.Stream(iter);
		while (iterator.MoveNext())
		{
			var record = iterator.Current;
			using var recordSession = RavenDb.DataStore.OpenSession();

			logger.LogDebug("Clear pricings");

			try
			{
				// continue skips the Store and SaveChanges at the end of the loop body, so records
				// without a user account are neither repriced nor written back.
				if (null == record.Document.UserAccountId)
				{
					continue;
				}
				var createdDocument = record.Document;

				var userAccount = recordSession.Load<UserAccount>(createdDocument.UserAccountId);

				// OriginalCallId is read before ClearNumberPrefix is called on the same document.
				var originalCallId = createdDocument.OriginalCallId;
				ClearNumberPrefix(createdDocument);

				var originalCall = string.IsNullOrEmpty(originalCallId)
				? null
				: recordSession.Load<BillingSMS>(originalCallId);

				var smsService = GetSmsService(services, createdDocument.NetworkProviderId, createdDocument.UserAccountId);

				// The destination counts as roaming when its provider country code differs from
				// the SMS service's country code. Equal codes give empty roaming strings and null
				// roaming service and cost. Unequal codes look up the roaming country and MNC by
				// the service State and the destination code.
				var isRoamingDestination = createdDocument.DestinationProviderCountryCode != smsService.CountryCode;

				var roamingCountryCode = !isRoamingDestination
					? string.Empty
					: roamings.GetProviderCountryForPlmnId(smsService.State, createdDocument.DestinationProviderCountryCode);
				var roamingMnc = !isRoamingDestination
					? string.Empty
					: roamings.GetProviderMncByPlmnId(smsService.State, createdDocument.DestinationProviderCountryCode);
				var roamingService = !isRoamingDestination
					? null
					: GetSmsService(services, createdDocument.NetworkProviderId, createdDocument.UserAccountId);

				var roamingCostByCountry = !isRoamingDestination
					? null
					: smsCostRoamings.GetCountryDestination(roamingService.State, roamingService.Ico);

				// The tuple fields are read in this order: Item1 is the session revenue, Item2 is
				// the outbound revenue, Item3 is the classification id.
				var priceSms = recordSession.PriceSms(createdDocument, userAccount, smsService, roamingCountryCode, roamingMnc, roamingService, roamingCostByCountry);

				record.Document.ClassificationId = priceSms.Item3;
				record.Document.PriceCurrency = userAccount.Currency;
				record.Document.PriceRevenueSession = priceSms.Item1;
				record.Document.PriceRevenueOutbound = priceSms.Item2;

				logger.LogDebug(SmsService.PriceSmsDone(createdDocument.CdrId));
			}
			catch (Exception exception)
			{
				// If any step throws, the error is logged and the record is still stored below,
				// keeping whatever fields were assigned before the exception.
				logger.LogError(
					exception,
					SmsService.PriceSmsException(record.Document.CdrId ?? "Ukn_CdrId"));
			}

			// A new session and SaveChanges per record means every priced record is persisted
			// before the next one is read.
			recordSession.Store(record.Document);
			recordSession.SaveChanges();
			progressBar?.SetValue(GetProgress(smsCallStats.TotalResults, record.Document.Id));
		}
	}

	private async Task GetPriceTrafficListSessionAndSave(
		IJobCancellationToken jobContext,
		ILogger<RePriceRavenDb> logger,
		PerformContext? performContext = null,
		int? CustomerId = null,
		DateTime? Start = null,
		DateTime? End = null,
		CancellationToken token = default,
		ServiceType serviceType = ServiceType.Voice)
	{
		// Agreements for this service type are filtered by each record's customer and passed to
		// PriceTraffic.
		var agreements = await Dao.FetchCustomerAgreementByCustomerIdAsync(CustomerId, serviceType, Start, End, logger);
		var services = await Dao.FetchServicesAsync();
		var roamings = await Dao.FetchRoamingsAsync();
		var billingTrafficZones = await Dao.FetchBillingTrafficZonesLineServiceAsync();
		var trafficCostRoamings = await Dao.FetchBillingCostRoamingAsync(serviceType);

		var progressBar = performContext?.WriteProgressBar("0..fetching customers for Traffic pricing");

		var phoneNumberUtil = PhoneNumberUtil.GetInstance();

		using var session = RavenDb.DataStore.OpenSession();
		// The query matches the SMS query except that the Where has no exact: false argument and
		// the ordering adds ThenBy on Id, giving records that share a Created value a fixed order.
		var iter = session
			.Query(new RePriceRavenDbIndex())
			.Statistics(out var trafficCallStats)
			.Where(userCallRecord => userCallRecord.StartTime >= Start && userCallRecord.StartTime < End && userCallRecord.Direction != CdrCallDirection.Unknown)
			.OrderBy(c => c.Created).ThenBy(c => c.Id)
			.Include(callRecord => callRecord.UserAccountId)
			.Include(callRecord => callRecord.NetworkProviderId)
			.Include(callRecord => callRecord.GatewayProviderId)
			.Include(callRecord => callRecord.GatewayNetworkProviderId)
			.Include(callRecord => callRecord.OriginalCallId)
			.Include(callRecord => callRecord.RebatedCalls)
			.Statistics(out var statistics);
		var iterator = session.Advanced.Stream(iter);
		while (iterator.MoveNext())
		{
			var record = iterator.Current;
			using var recordSession = RavenDb.DataStore.OpenSession();

			logger.LogDebug("Clear pricings");

			try
			{
				if (null == record.Document.UserAccountId)
				{
					continue;
				}
				var createdDocument = record.Document;

				var userAccount = recordSession.Load<UserAccount>(createdDocument.UserAccountId);

				var originalCallId = createdDocument.OriginalCallId;

				var originalCall = string.IsNullOrEmpty(originalCallId)
				? null
				: recordSession.Load<BillingTraffic>(originalCallId);

				// Parsing with an empty region string needs the number in international form with
				// a leading plus. Otherwise the library throws, and the catch below logs the
				// record and saves it unpriced.
				PhoneNumber? fromNumber = !string.IsNullOrEmpty(createdDocument.PhoneNumberStripped)
				 ? phoneNumberUtil.Parse(createdDocument.PhoneNumberStripped, string.Empty)
				 : null;

				PhoneNumber? toNumber = !string.IsNullOrEmpty(createdDocument.OtherPartyNumberStripped)
					? phoneNumberUtil.Parse(createdDocument.OtherPartyNumberStripped, string.Empty)
					: null;

				var trafficService = GetTrafficService(services, createdDocument.NetworkProviderId, createdDocument.UserAccountId);

				// Roaming is decided the same way as for SMS. Here the traffic service itself is
				// passed as the roaming service, and the roaming cost argument is null.
				var isRoamingDestination = createdDocument.DestinationProviderCountryCode != trafficService.CountryCode;

				var roamingCountryCode = !isRoamingDestination
					? string.Empty
					: roamings.GetProviderCountryForPlmnId(trafficService.State, createdDocument.DestinationProviderCountryCode);
				var roamingMnc = !isRoamingDestination
					? string.Empty
					: roamings.GetProviderMncByPlmnId(trafficService.State, createdDocument.DestinationProviderCountryCode);

				var priceTraffic = recordSession.PriceTraffic(
					createdDocument,
					userAccount,
					trafficService,
					roamingCountryCode,
					roamingMnc,
					trafficService,
					null,
					agreements.Value.Where(item => item.CustomerId == userAccount.CustomerId).ToList(),
					GetCallTypeFromCache(fromNumber),
					GetCallTypeFromCache(toNumber),
					GetClassificationFromCache(fromNumber),
					GetClassificationFromCache(toNumber));


				record.Document.ClassificationId = priceTraffic.Item3;
				record.Document.PriceCurrency = userAccount.Currency;
				record.Document.PriceRevenueSession = priceTraffic.Item1;
				record.Document.PriceRevenueOutbound = priceTraffic.Item2;
			}
			catch (Exception exception)
			{
				logger.LogError(exception, $"Traffic {record.Document.CdrId ?? "Ukn_CdrId"} could not be priced");
			}

			// As in the SMS loop, a record is stored even when pricing failed, but not when it was
			// skipped for lacking a user account.
			recordSession.Store(record.Document);
			recordSession.SaveChanges();
			progressBar?.SetValue(GetProgress(trafficCallStats.TotalResults, record.Document.Id));
		}

		// This is how you set actual number of iterations, when your max estimate was wrong
		if (progressBar is not null)
		{
			await progressBar.SetMaxValueAsync(trafficCallStats.TotalResults);
		}
	}

	private PhoneNumberType GetCallTypeFromCache(PhoneNumbers.PhoneNumber? phoneNumber)
	{
		return PhoneNumberType.UAN;
	}

	/// <summary>
	/// A null number returns null without asking the phone number library for a type.
	/// </summary>
	private BillingTrafficZoneEntity? GetClassificationFromCache(PhoneNumbers.PhoneNumber? phoneNumber)
	{
		if (phoneNumber is null)
		{
			return null;
		}

		PhoneNumberType phoneNumberType = PhoneNumberUtil.GetInstance().GetNumberType(phoneNumber);


		return null;
	}
}
