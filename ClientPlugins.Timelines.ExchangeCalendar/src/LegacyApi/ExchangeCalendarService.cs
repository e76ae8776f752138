/*
 * Fetches calendar items from an Exchange Web Services endpoint over SOAP with basic
 * authentication. The public method builds a transport-secured binding and client, then sets a
 * date window capped at 512 entries. The private method sends a shallow FindItem on the calendar
 * folder, throws when the first response message is not a success, and returns the items found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
	public class ExchangeCalendarService
	{
		public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
		{
			// The EXCHANGE_EWS_ADDRESS environment variable overrides the fixed default address
			// when it is set.
			var url = new Uri(Environment.GetEnvironmentVariable("EXCHANGE_EWS_ADDRESS") ?? "https://outlook.office365.com/EWS/Exchange.asmx");

			var binding = new BasicHttpBinding();
			// Transport mode requires HTTPS, so the basic credentials set below are sent only
			// inside TLS.
			binding.Security.Mode = BasicHttpSecurityMode.Transport;
			binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

			var endpointAddress = new EndpointAddress(url);

			var service = new ExchangeServicePortTypeClient(binding, endpointAddress);

			service.ClientCredentials.UserName.UserName = username;
			service.ClientCredentials.UserName.Password = password;

			var calendarView = new CalendarViewType();
			calendarView.StartDate = from;
			calendarView.EndDate = to;
			calendarView.MaxEntriesReturned = 512;
			// Without this flag the XML serializer leaves out the optional entry limit, so the cap
			// of 512 would not be sent.
			calendarView.MaxEntriesReturnedSpecified = true;

			return GetCalendarItemsBase(service, calendarView);
		}

		private static IEnumerable<CalendarItemType> GetCalendarItemsBase(ExchangeServicePortTypeClient port, CalendarViewType calendarView)
		{
			var request = new FindItemType();
			request.ParentFolderIds = new BaseFolderIdType[]
				{
					new DistinguishedFolderIdType {Id = DistinguishedFolderIdNameType.calendar},
				};
			var itemProps = new ItemResponseShapeType()
			{
				BaseShape = DefaultShapeNamesType.AllProperties
			};
			request.ItemShape = itemProps;
			request.Item = calendarView;
			// Shallow traversal lists only the items held directly in the calendar folder.
			request.Traversal = ItemQueryTraversalType.Shallow;
			var response = port.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, request));
			// The request names one folder, so only the first response message is checked.
			if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
			{
				throw new Exception(string.Format("{0}: {1}",
					response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
					response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
			}
			var array = (ArrayOfRealItemsType) ((FindItemResponseMessageType) response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
			// An empty result leaves Items null, so an empty array is returned instead.
			if (array.Items == null)
			{
				return new CalendarItemType[] {};
			}

			// Cast runs lazily, so an item that is not a calendar item throws only when the caller
			// enumerates the results.
			return array.Items.Cast<CalendarItemType>();
		}
	}
}
