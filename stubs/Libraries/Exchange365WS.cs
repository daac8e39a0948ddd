// Stand-in for the web-service proxy of the legacy calendar server, which no registry serves:
// the proxy types that the Exchange part uses, called members only. FindItem answers from the
// files $STUBS_DATA/exchange-ws/<user name>.json, one mailbox a file:
// { "Password": "...", "Items": [ { "Id": "...", "Subject": "...", "Location": "...", "Categories": [ "..." ],
//   "IsAllDayEvent": false, "Start": "2026-12-14T08:00:00Z", "End": "..." } ] }
// as the server would: a wrong user name or password gives an error response; otherwise the
// calendar's items that overlap the calendar view, at most MaxEntriesReturned, with only their
// ids when the shape asks for ids only.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.Json;

namespace Exchange365WS
{
    [ServiceContract]
    public interface ExchangeServicePortType
    {
        [OperationContract]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Unlike the real proxy, nothing is sent over the binding or to the endpoint; the answer
        /// comes from local files.
        /// </summary>
        public FindItemResponse FindItem(FindItemRequest request)
        {
            var user = ClientCredentials.UserName.UserName ?? "";
            var file = Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? "", "exchange-ws", user + ".json");
            var mailbox = user.Length > 0 && File.Exists(file) ? JsonSerializer.Deserialize<Mailbox>(File.ReadAllText(file)) : null;
            if (mailbox == null || mailbox.Password != ClientCredentials.UserName.Password)
            {
                return Respond(new ResponseMessageType
                {
                    ResponseClass = ResponseClassType.Error,
                    ResponseCode = ResponseCodeType.ErrorAccessDenied,
                    MessageText = "The user name or password is incorrect."
                });
            }

            var findItem = request.FindItem;
            var view = (CalendarViewType)findItem.Item;
            // Traversal, parent folder ids and date precision are ignored here, unlike on the
            // server; every item in the file counts as part of the calendar.
            var items = mailbox.Items
                .Where(item => item.Start < view.EndDate && item.End > view.StartDate)
                .OrderBy(item => item.Start)
                .Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue)
                .Select(item => findItem.ItemShape.BaseShape == DefaultShapeNamesType.IdOnly
                    ? new CalendarItemType { ItemId = new ItemIdType { Id = item.Id } }
                    : new CalendarItemType
                    {
                        ItemId = new ItemIdType { Id = item.Id },
                        Subject = item.Subject,
                        Location = item.Location,
                        Categories = item.Categories,
                        IsAllDayEvent = item.IsAllDayEvent,
                        Start = item.Start,
                        End = item.End
                    })
                .ToArray<ItemType>();
            return Respond(new FindItemResponseMessageType
            {
                ResponseClass = ResponseClassType.Success,
                ResponseCode = ResponseCodeType.NoError,
                RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } }
            });
        }

        private static FindItemResponse Respond(ResponseMessageType message) =>
            new() { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [message] } } };

        private class Mailbox
        {
            public string Password { get; set; }

            public List<StoredItem> Items { get; set; } = new();
        }

        private class StoredItem
        {
            public string Id { get; set; }

            public string Subject { get; set; }

            public string Location { get; set; }

            public string[] Categories { get; set; }

            public bool IsAllDayEvent { get; set; }

            public DateTime Start { get; set; }

            public DateTime End { get; set; }
        }
    }

    public class FindItemRequest
    {
        /// <summary>
        /// The impersonation, culture, server version, time zone and role arguments are dropped
        /// here, whereas the real request carries them.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object mailboxCulture, object requestServerVersion, object timeZoneContext,
            DateTimePrecisionType dateTimePrecision, object managementRole, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }

        public DateTimePrecisionType DateTimePrecision { get; }

        public FindItemType FindItem { get; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }

        public ResponseCodeType ResponseCode { get; set; }

        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public string Location { get; set; }

        public bool IsAllDayEvent { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class FindItemType
    {
        public ItemQueryTraversalType Traversal { get; set; }

        public ItemResponseShapeType ItemShape { get; set; }

        public BaseFolderIdType[] ParentFolderIds { get; set; }

        public object Item { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public int MaxEntriesReturned { get; set; }

        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    public enum ResponseCodeType
    {
        NoError,
        ErrorAccessDenied
    }
}
