using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace CalendarServer;

/// <summary>
/// The Microsoft Graph routes the Office 365 calendar client calls. Data layout:
/// { "tokens": [accepted bearer tokens], "timeZone": mailbox zone id,
///   "calendars": [{ "id", "name", "hexColor", "isDefaultCalendar",
///                   "events": [events as Graph gives them: "id", "subject", "isAllDay",
///                              "start"/"end": { "dateTime", "timeZone" }, "location": { "displayName" }, "categories"] }] }
/// </summary>
internal static class GraphRoutes
{
    private const int PageSize = 10;

    public static void Map(WebApplication app, JsonObject data)
    {
        var calendars = (data["calendars"] as JsonArray ?? []).Select(c => c!.AsObject()).ToArray();
        var graph = CalendarServer.MapBearerGroup(app, "/me", data);

        graph.MapGet("/calendars", () => Results.Json(new JsonObject
        {
            ["value"] = new JsonArray(calendars.Select(c => (JsonNode)new JsonObject(c.Where(p => p.Key != "events").Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())))).ToArray())
        }));

        graph.MapGet("/mailboxSettings/timeZone", () => Results.Json(new JsonObject { ["value"] = data["timeZone"]?.DeepClone() }));

        // The events overlapping startDateTime..endDateTime, PageSize at a time with an @odata.nextLink to the rest.
        graph.MapGet("/calendars/{id}/calendarView", (HttpRequest request, string id, DateTimeOffset startDateTime, DateTimeOffset endDateTime, [FromQuery(Name = "$skip")] int? skip) =>
        {
            var calendar = calendars.First(c => (string?)c["id"] == id);
            var events = (calendar["events"] as JsonArray ?? []).Where(e => Utc(e!["end"]!) > startDateTime && Utc(e!["start"]!) < endDateTime).ToArray();
            var page = new JsonObject { ["value"] = new JsonArray(events.Skip(skip ?? 0).Take(PageSize).Select(e => e!.DeepClone()).ToArray()) };
            if (events.Length > (skip ?? 0) + PageSize)
                page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}?startDateTime={Uri.EscapeDataString(startDateTime.ToString("o"))}&endDateTime={Uri.EscapeDataString(endDateTime.ToString("o"))}&$skip={(skip ?? 0) + PageSize}";
            return Results.Json(page);
        });
    }

    private static DateTimeOffset Utc(JsonNode time) => TimeZoneInfo.ConvertTimeToUtc(
        DateTime.Parse((string)time["dateTime"]!, CultureInfo.InvariantCulture), TimeZoneInfo.FindSystemTimeZoneById((string)time["timeZone"]!));
}
