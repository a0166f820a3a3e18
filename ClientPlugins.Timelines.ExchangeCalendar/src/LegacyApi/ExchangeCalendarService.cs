/*
 * Fetches calendar items for one user and time window from Exchange Online through its EWS SOAP
 * service. GetCalendarItems builds an HTTPS binding with Basic credentials and a calendar view
 * capped at 250 entries, then passes the client and view to FindCalendarEvents. That method runs a
 * shallow FindItem on the user's calendar folder, throws unless the first response message reports
 * Success, and returns the found items cast to calendar items. Each call creates its own client,
 * so no state is shared between calls.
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
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from,
            DateTime to)
        {
            var exchangeServiceUrl = new Uri(@"https://outlook.office365.com/EWS/Exchange.asmx");
            var binding = new BasicHttpBinding();
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var endpoint = new EndpointAddress(exchangeServiceUrl);
            var client = new ExchangeServicePortTypeClient(binding, endpoint);

            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;
            var calendarViewRequest = new CalendarViewType { StartDate = from, EndDate = to };
            calendarViewRequest.MaxEntriesReturned = 250;
            // MaxEntriesReturned is only serialized into the request when this Specified flag is
            // set.
            calendarViewRequest.MaxEntriesReturnedSpecified = true;
            
            return FindCalendarEvents(client, calendarViewRequest);
        }

        private static IEnumerable<CalendarItemType> FindCalendarEvents(ExchangeServicePortTypeClient client,
            BasePagingType pagingType)
        {
            var findItemsRequest = new FindItemType();

            // The folder array holds one distinguished folder ID, which is cast back so its Id can
            // be set to the calendar.
            findItemsRequest.ParentFolderIds = new[] { new DistinguishedFolderIdType() };
            ((DistinguishedFolderIdType)findItemsRequest.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

            findItemsRequest.Traversal = ItemQueryTraversalType.Shallow;
            // IdOnly means returned items carry their identifiers but not subjects or times.
            var itemProps = new ItemResponseShapeType
            {
                BaseShape = DefaultShapeNamesType.IdOnly
            };

            findItemsRequest.ItemShape = itemProps;
            findItemsRequest.Item = pagingType;
            var findItemsResponse = client.FindItem(new FindItemRequest(null, null, null, null,
                DateTimePrecisionType.Seconds, null, findItemsRequest));

            // Only the first response message is checked, since the request names a single folder.
            if (findItemsResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass !=
                ResponseClassType.Success)
            {
                throw new Exception(
                    $"ResponseCode:{findItemsResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}, Text: {findItemsResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
            }

            var rootFolder = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemsResponse
                .FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            // Items is null when the window holds no items, so an empty array is returned instead.
            if (rootFolder.Items == null)
            {
                return new CalendarItemType[0];
            }

            // Cast is lazy and throws during enumeration if any item is not a CalendarItemType.
            return rootFolder.Items.Cast<CalendarItemType>();
        }
    }
}
