/*
 * Fetches a user's calendar entries for a date range from an Exchange Web Services endpoint over
 * SOAP. GetCalendarItems builds an HTTPS binding with basic credentials and a calendar view
 * bounded by the two dates. GetResults then sends one shallow FindItem on the calendar folder and
 * returns its entries. The static ServiceAddress is read on every call, so changing it affects all
 * later requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ClientPlugins.Timelines.ExchangeCalendar.Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
    /// <summary>The Exchange Web Services endpoint FindItem is sent to.</summary>
    public static Uri ServiceAddress { get; set; } = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

    public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        BasicHttpBinding binding = new BasicHttpBinding();
        // Transport mode makes the channel use HTTPS, and the username and password travel as a
        // Basic authorization header.
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
        EndpointAddress endpoint = new EndpointAddress(ServiceAddress);
        ExchangeServicePortTypeClient port = new ExchangeServicePortTypeClient(binding, endpoint);
        port.ClientCredentials.UserName.UserName = username;
        port.ClientCredentials.UserName.Password = password;
        CalendarViewType calendarView = new CalendarViewType();
        calendarView.StartDate = from;
        calendarView.EndDate = to;
        calendarView.MaxEntriesReturned = 10000;
        // Without the Specified flag set to true, the serializer leaves the 10000 cap out of the
        // request.
        calendarView.MaxEntriesReturnedSpecified = true;
        // The channel is closed after the answer, or aborted when the request fails.
        try
        {
            var results = GetResults(port, calendarView);
            port.Close();
            // Cast wraps an array already held in the response, so the returned sequence stays
            // readable after Close.
            return results;
        }
        catch
        {
            port.Abort();
            throw;
        }
    }

    private static IEnumerable<CalendarItemType> GetResults(ExchangeServicePortTypeClient port, CalendarViewType calendarView)
    {
        FindItemType findItem = new FindItemType();
        findItem.ItemShape = new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.Default };
        findItem.Item = calendarView;
        findItem.ParentFolderIds = [new DistinguishedFolderIdType()];
        ((DistinguishedFolderIdType)findItem.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
        findItem.Traversal = ItemQueryTraversalType.Shallow;
        FindItemResponse response = port.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));
        // Only one folder is queried, so the first response message carries the result.
        if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            throw new Exception($"Couldn't find items. Error code: {response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}, message: {response.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
        ArrayOfRealItemsType calendarItems = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
        if (calendarItems.Items == null)
            return [];
        return calendarItems.Items.Cast<CalendarItemType>();
    }
}
