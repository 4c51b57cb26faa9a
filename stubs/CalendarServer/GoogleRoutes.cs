using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CalendarServer;

/// <summary>
/// Google Calendar API v3 (its base address is this server's root): the calendar list and a
/// calendar's events overlapping timeMin..timeMax, for a Bearer token listed in the data.
/// Data: { "tokens": ["..."], "calendars": [ { "id", "summary", "backgroundColor": "#rrggbb",
/// "events": [ { "id", "summary", "location", "description", "start": { "dateTime" | "date" }, "end": {...} } ] } ] }
/// </summary>
internal static class GoogleRoutes
{
    public static void Map(WebApplication app, JsonObject data)
    {
        var calendars = (data["calendars"] as JsonArray ?? []).Select(c => c!.AsObject()).ToArray();
        var google = CalendarServer.MapBearerGroup(app, "", data);

        google.MapGet("/users/me/calendarList", () => new JsonObject
        {
            ["items"] = new JsonArray(calendars.Select(c => (JsonNode)new JsonObject
            {
                ["id"] = c["id"]!.DeepClone(), ["summary"] = c["summary"]?.DeepClone(), ["backgroundColor"] = c["backgroundColor"]?.DeepClone()
            }).ToArray())
        });

        google.MapGet("/calendars/{calendarId}/events", (string calendarId, DateTimeOffset timeMin, DateTimeOffset timeMax) =>
        {
            var calendar = calendars.First(c => (string)c["id"]! == calendarId);
            // An event is listed when it ends after timeMin and starts before timeMax.
            var events = (calendar["events"] as JsonArray ?? []).Where(e => Time(e!["end"]!) > timeMin && Time(e!["start"]!) < timeMax);
            return Results.Json(new JsonObject { ["items"] = new JsonArray(events.Select(e => e!.DeepClone()).ToArray()) });
        });
    }

    private static DateTimeOffset Time(JsonNode time) => DateTimeOffset.Parse((string)(time["dateTime"] ?? time["date"])!);
}
