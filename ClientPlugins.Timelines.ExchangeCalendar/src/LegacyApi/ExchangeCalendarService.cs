using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

/// <summary>
/// Service class for communicating with Office 365 Exchange Server.
/// </summary>
public class ExchangeCalendarService {

    /// <summary>
    /// Gets calendar items from the Exchange.
    /// </summary>
    /// <param name="username">User name.</param>
    /// <param name="password">Password.</param>
    /// <param name="from">Export range start.</param>
    /// <param name="to">Export range end.</param>
    public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to) {
        var exchangeUri = new Uri("https://outlook.office365.com/ews/exchange.asmx");
        var binding = new BasicHttpBinding();
        // Transport security sends the request over HTTPS, so the Basic credentials set below
        // travel inside TLS.
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
        var endpoint = new EndpointAddress(exchangeUri);
        var exchangeClient = new ExchangeServicePortTypeClient(binding, endpoint);

        exchangeClient.ClientCredentials.UserName.UserName = username;
        exchangeClient.ClientCredentials.UserName.Password = password;
        
        // A calendar view expands recurring meetings into single occurrences between StartDate and
        // EndDate, and MaxEntriesReturned only takes effect because MaxEntriesReturnedSpecified is
        // set; at most 128 items come back for the range.
        var calendarView = new CalendarViewType {
            StartDate = from, 
            EndDate = to,
            MaxEntriesReturned = 128,
            MaxEntriesReturnedSpecified = true,
        };
        
        try {
            var items = GetCalendarItems(exchangeClient, calendarView);
            exchangeClient.Close();
            return items;
        } catch {
            // A failed call leaves the channel unusable, so it is aborted instead of closed.
            exchangeClient.Abort();
            throw;
        }
    }
    
    private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType view) {
        var findItemRequest = new FindItemType {
            Traversal = ItemQueryTraversalType.Shallow,
            ItemShape = new ItemResponseShapeType {
                BaseShape = DefaultShapeNamesType.AllProperties
            },
            ParentFolderIds = new[] { new DistinguishedFolderIdType { Id = DistinguishedFolderIdNameType.calendar } },
            Item = view,
        };
        // All properties are asked for, since each item's subject, location, categories and times
        // are read.
        var response = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemRequest));
        // Only the first response message is read, since the request names a single folder.
        var rmt = response.FindItemResponse1.ResponseMessages.Items[0];
        if (rmt.ResponseClass != ResponseClassType.Success) {
            throw new Exception($"{rmt.ResponseCode}: {rmt.MessageText}");
        }
        var rfmt = (FindItemResponseMessageType)rmt;
        // RootFolder.Item is cast to the plain item list, which matches a calendar view query;
        // Items is null when the range holds no appointments, so an empty array is returned
        // instead.
        var items = (ArrayOfRealItemsType)rfmt.RootFolder.Item;
        return items.Items == null 
            ? new CalendarItemType[0] 
            : items.Items.Cast<CalendarItemType>();
    }
}
