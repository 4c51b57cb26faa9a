using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CalendarServer;

/// <summary>
/// The Exchange Web Services FindItem call on /EWS/Exchange.asmx (served over HTTPS), behind Basic
/// credentials. Data layout: { "users": { user name: password },
///   "items": [{ "id", "subject", "start", "end" (xs:dateTime text, given back as is), "isAllDay", "location", "categories" }] }
/// </summary>
internal static class EwsRoutes
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void Map(WebApplication app, JsonObject data)
    {
        // Only the CalendarView dates are read from the request; folder ids, shape, traversal and
        // MaxEntriesReturned are ignored, whereas Exchange applies them.
        app.MapPost("/EWS/Exchange.asmx", async (HttpRequest request, HttpResponse response) =>
        {
            var authorization = (string?)request.Headers.Authorization;
            if (authorization?.StartsWith("Basic ") != true)
            {
                response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2);
            XElement message;
            // Wrong credentials give an Error response message here, where Exchange itself answers
            // with HTTP 401.
            if ((string?)data["users"]?[credentials[0]] != credentials[1])
                message = new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
                    new XElement(M + "MessageText", "The user name or password is not known."), new XElement(M + "ResponseCode", "ErrorAccessDenied"));
            else
            {
                var view = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default)).Descendants(M + "CalendarView").Single();
                DateTime from = Utc(view.Attribute("StartDate")!.Value), to = Utc(view.Attribute("EndDate")!.Value);
                var items = (data["items"] as JsonArray ?? []).Where(i => Utc(i!["end"]) > from && Utc(i!["start"]) < to);
                message = new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"), new XElement(M + "ResponseCode", "NoError"),
                    new XElement(M + "RootFolder", new XElement(T + "Items", items.Select(i => new XElement(T + "CalendarItem",
                        new XElement(T + "ItemId", new XAttribute("Id", (string)i!["id"]!)),
                        new XElement(T + "Subject", (string?)i["subject"]),
                        new XElement(T + "Categories", (i["categories"] as JsonArray ?? []).Select(c => new XElement(T + "String", (string?)c))),
                        new XElement(T + "Start", (string?)i["start"]),
                        new XElement(T + "End", (string?)i["end"]),
                        new XElement(T + "IsAllDayEvent", (bool?)i["isAllDay"] == true ? "true" : "false"),
                        new XElement(T + "Location", (string?)i["location"]))))));
            }
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(M + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T), new XElement(M + "ResponseMessages", message))));
            return Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    /// <summary>An xs:dateTime as UTC; one without an offset is the machine's local time.</summary>
    private static DateTime Utc(JsonNode? time) => Utc((string)time!);

    private static DateTime Utc(string time) => DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
}
