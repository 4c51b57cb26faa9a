// Replacement for the Google Calendar v3 client library: the calendar list and a calendar's events,
// requested through the served Google.Apis core (BaseClientService, ClientServiceRequest<T>, its
// JSON serializer and the credential it is given).
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public override string Name => "calendar";
        public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }

    public class CalendarListResource(CalendarService service)
    {
        public ListRequest List() => new(service);

        public class ListRequest : ClientServiceRequest<Data.CalendarList>
        {
            public ListRequest(CalendarService service) : base(service) => InitParameters();

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "users/me/calendarList";
        }
    }

    public class EventsResource(CalendarService service)
    {
        public ListRequest List(string calendarId) => new(service) { CalendarId = calendarId };

        public class ListRequest : ClientServiceRequest<Data.Events>
        {
            public ListRequest(CalendarService service) : base(service) => InitParameters();

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public string CalendarId { get; set; }

            /// <summary>Only events that end after this time (RFC 3339).</summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public string TimeMin { get; set; }

            /// <summary>Only events that start before this time (RFC 3339).</summary>
            [RequestParameter("timeMax", RequestParameterType.Query)]
            public string TimeMax { get; set; }

            /// <summary>Recurring events as their single occurrences.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public bool? SingleEvents { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("timeMin", new Parameter { Name = "timeMin", ParameterType = "query" });
                RequestParameters.Add("timeMax", new Parameter { Name = "timeMax", ParameterType = "query" });
                RequestParameters.Add("singleEvents", new Parameter { Name = "singleEvents", ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// The library's CalendarList also carries nextPageToken; here later pages of calendars are
    /// never read.
    /// </summary>
    public class CalendarList
    {
        [JsonProperty("items")] public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("summary")] public string Summary { get; set; }
        /// <summary>"#rrggbb".</summary>
        [JsonProperty("backgroundColor")] public string BackgroundColor { get; set; }
    }

    /// <summary>
    /// Unlike the library's Events, this has no NextPageToken and the request no PageToken, so only
    /// the first page of events is ever read.
    /// </summary>
    public class Events
    {
        [JsonProperty("items")] public IList<Event> Items { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("summary")] public string Summary { get; set; }
        [JsonProperty("location")] public string Location { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("start")] public EventDateTime Start { get; set; }
        [JsonProperty("end")] public EventDateTime End { get; set; }
    }

    /// <summary>A timed event's moment (RFC 3339), or an all-day event's date (yyyy-mm-dd).</summary>
    public class EventDateTime
    {
        [JsonProperty("dateTime")] public string DateTime { get; set; }
        [JsonProperty("date")] public string Date { get; set; }
    }
}
