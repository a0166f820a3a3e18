// Stand-in for the generated client of the legacy Exchange web service: only the types and members
// the plug-in uses. FindItem asks the calendar server for the items of a calendar view, over plain
// JSON rather than SOAP, with the client's login and password.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;

namespace Exchange365WS;

public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
{
    private static readonly HttpClient Http = new();

    public ClientCredentials ClientCredentials { get; } = new();

    /// <summary>The endpoint's address, or the CALENDAR_SERVER_URL setting's server when it is set.</summary>
    private Uri Address => Environment.GetEnvironmentVariable("CALENDAR_SERVER_URL") is { } server
        ? new Uri(server.TrimEnd('/') + "/EWS/Exchange.asmx")
        : remoteAddress.Uri;

    public FindItemResponse FindItem(FindItemRequest request)
    {
        // Only the view's dates and entry limit are sent, and the folder ids, traversal and item
        // shape are ignored, so even with the IdOnly shape items come back with subject,
        // categories, location and times, where Exchange returns only their ids.
        var view = (CalendarViewType)request.FindItem.Item;
        // MaxEntriesReturned is sent whether or not MaxEntriesReturnedSpecified is set, unlike the
        // generated client, which omits it when that flag is false; a view left at 0 therefore
        // gets no items from this server.
        using var message = new HttpRequestMessage(HttpMethod.Post, Address)
        {
            Content = JsonContent.Create(new { StartDate = view.StartDate.ToUniversalTime(), EndDate = view.EndDate.ToUniversalTime(), view.MaxEntriesReturned })
        };
        var login = $"{ClientCredentials.UserName.UserName}:{ClientCredentials.UserName.Password}";
        message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login)));
        using var response = Http.Send(message);
        response.EnsureSuccessStatusCode();
        var items = response.Content.ReadFromJsonAsync<CalendarItemType[]>().Result!;
        var found = new FindItemResponseMessageType
        {
            ResponseClass = ResponseClassType.Success,
            RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } }
        };
        return new FindItemResponse { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = [found] } } };
    }
}

public class FindItemRequest(object? exchangeImpersonation, object? serializedSecurityContext, object? mailboxCulture,
    object? requestServerVersion, DateTimePrecisionType dateTimePrecision, object? timeZoneContext, FindItemType findItem)
{
    public FindItemType FindItem { get; } = findItem;
}

public enum DateTimePrecisionType { Seconds, Milliseconds }

public class FindItemType
{
    public BaseFolderIdType[] ParentFolderIds { get; set; } = [];
    public ItemQueryTraversalType Traversal { get; set; }
    public ItemResponseShapeType ItemShape { get; set; } = new();
    public BasePagingType Item { get; set; } = new CalendarViewType();
}

public abstract class BaseFolderIdType
{
}

public class DistinguishedFolderIdType : BaseFolderIdType
{
    public DistinguishedFolderIdNameType Id { get; set; }
}

public enum DistinguishedFolderIdNameType { calendar }

public enum ItemQueryTraversalType { Shallow }

public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape { get; set; }
}

public enum DefaultShapeNamesType { IdOnly }

public abstract class BasePagingType
{
    public int MaxEntriesReturned { get; set; }
    public bool MaxEntriesReturnedSpecified { get; set; }
}

public class CalendarViewType : BasePagingType
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}

public class FindItemResponse
{
    public FindItemResponseType FindItemResponse1 { get; set; } = new();
}

public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages { get; set; } = new();
}

public class ArrayOfResponseMessagesType
{
    public ResponseMessageType[] Items { get; set; } = [];
}

public class ResponseMessageType
{
    public ResponseClassType ResponseClass { get; set; }
    public string? ResponseCode { get; set; }
    public string? MessageText { get; set; }
}

public enum ResponseClassType { Success, Warning, Error }

public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType RootFolder { get; set; } = new();
}

public class FindItemParentType
{
    public object? Item { get; set; }
}

public class ArrayOfRealItemsType
{
    public ItemType[]? Items { get; set; }
}

public class ItemType
{
    public ItemIdType ItemId { get; set; } = new();
    public string? Subject { get; set; }
    public string[]? Categories { get; set; }
}

public class ItemIdType
{
    public string Id { get; set; } = "";
}

public class CalendarItemType : ItemType
{
    public string? Location { get; set; }
    public bool IsAllDayEvent { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
}
