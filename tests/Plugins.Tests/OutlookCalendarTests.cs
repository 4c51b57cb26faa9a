using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace Plugins.Tests;

public class OutlookCalendarTests
{
    private const string TypeName = OutlookCalendarPlugin.TimelineTypeName;

    [Fact]
    public void JoinedPluginRegistersItsTimelineTypeAndParts()
    {
        using var host = new TestHost(typeof(OutlookCalendarPlugin).Assembly);
        var timelineTypes = host.Get<ITimelineTypeRegistry>();
        var sourceTypes = host.Get<ISourceTypeRegistry>();

        Assert.True(timelineTypes.GetTimelineType(TypeName).AllowMultipleInstances);
        Assert.NotNull(sourceTypes.GetSourceType(OutlookCalendarPlugin.SourceTypeName));
        var timeline = Assert.IsType<OutlookCalendarTimeline>(timelineTypes.GetTimelineFactory(TypeName)());
        // New timelines start with categories on.
        Assert.True(timeline.UseCategories);
        Assert.IsType<OutlookCalendarDayViewLoader>(sourceTypes.GetDayViewLoader(TypeName));
        Assert.IsType<OutlookCalendarActivityFetcher>(sourceTypes.GetActivityFetcher(TypeName));
        Assert.NotNull(sourceTypes.GetAddTimelineViewModelFactory(TypeName));
    }

    [Fact]
    public async Task LoaderReportsAFailedTimelineWithItsExceptionAndNoResult()
    {
        using var host = new TestHost(typeof(OutlookCalendarPlugin).Assembly);
        var timeline = host.Get<ITimelineTypeRegistry>().GetTimelineFactory(TypeName)();
        // The property is stored under the member's name; a value of the wrong type here would
        // surface as a cast failure.
        timeline.Properties[nameof(OutlookCalendarTimeline.OutlookCalendars)] = new List<OutlookCalendar> { new() { Name = "Calendar" } };
        var reported = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();

        // Without Outlook (there is no COM here) the import fails for this timeline.
        host.Get<ISourceTypeRegistry>().GetDayViewLoader(TypeName).BeginLoad(new Dictionary<Timeline, object> { { timeline, null } },
            new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), (results, error) => reported.TrySetResult((results, error)));

        // The timeout makes a callback that never comes fail the test instead of hanging it.
        var (results, error) = await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(error);
        // The failure must come from the missing Outlook, not from reading the calendars property.
        Assert.IsNotType<InvalidCastException>(error);
        // A failed timeline still appears in the results, with a null value.
        Assert.Null(Assert.Single(results, r => r.Key == timeline).Value);
    }

    [Fact]
    public void GroupsSwapTheDefaultAndTakeTheFirstKnownCategory()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Travel" } };
        // With no default group set, even a known category throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var first = new Group { DisplayName = "Calendar 1" };
        var second = new Group { DisplayName = "Calendar 2" };
        groups.SetDefaultGroup(first);
        // Setting a second default replaces the first, so there are two categories plus one
        // default.
        groups.SetDefaultGroup(second);

        Assert.DoesNotContain(first, groups);
        Assert.Equal(3, groups.Count);
        // A "; "-separated list resolves to a single known category group.
        Assert.Same(groups[1], groups.GetGroup("Travel; Work"));
        // Matching is case-sensitive; an unmatched or empty category falls back to the default.
        Assert.Same(second, groups.GetGroup("work"));
        Assert.Same(second, groups.GetGroup(""));
    }

    [Fact]
    public void CategoryColoursMapUpToTheLastAndThrowPastIt()
    {
        // Colour indices 0 through 25 are mapped; anything past 25 throws.
        Assert.Equal(0xFA635A, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x055E2F, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
