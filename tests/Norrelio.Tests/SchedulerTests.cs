/*
 * Tests the scheduler source two ways. Through the test host, a source built from serialized
 * points is upserted and its published values are awaited with WaitForValue. Directly,
 * ScheduleEvaluator.ShouldFire is called with fixed instants, last-fired times and time zones.
 * Every host test goes through the Source helper, so only the point list changes between them. The
 * editor test drives the view models up to SaveCommand, which ends in the same upsert path as the
 * other host tests.
 */
using System.Text.Json;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.Scheduler.Backend;
using Norrelio.Plugin.Scheduler.Contracts;
using Norrelio.Plugin.Scheduler.Frontend.ViewModels;

namespace Norrelio.Tests;

/// <summary>Part 009, scheduler, run through the host; the evaluator's rules with fixed times.</summary>
public sealed class SchedulerTests : HostTests
{

    /// <summary>
    /// The points travel as one JSON string under scheduler.pointsJson, and the zone is fixed to
    /// UTC so daily and one-time points are judged on UTC clocks.
    /// </summary>
    private static SourceDto Source(params SchedulerPointDto[] points) => new()
    {
        Name = "sched",
        SourceType = "norrelio.plugin.scheduler",
        Settings = { ["TimeZoneId"] = "UTC", ["scheduler.pointsJson"] = JsonSerializer.Serialize(points) },
    };

    [Fact]
    public async Task Due_triggers_fire_and_publish_their_payload()
    {
        // Five points: two intervals that differ in payload (the second leaves IntervalSeconds
        // unset), a daily point at midnight with an empty day list, a one-time point a day in the
        // past, and a one-time point a day ahead that must stay silent.
        var adapter = await _host.UpsertAsync(Source(
            new SchedulerPointDto { Id = "iso", ScheduleType = ScheduleType.Interval, IntervalSeconds = 60, PayloadType = SchedulePayloadType.DateTime },
            new SchedulerPointDto { Id = "ms", ScheduleType = ScheduleType.Interval, PayloadType = SchedulePayloadType.UnixTimeMilliseconds },
            new SchedulerPointDto { Id = "daily", ScheduleType = ScheduleType.DailyTime, TargetTime = TimeSpan.Zero, DaysOfWeek = [], PayloadType = SchedulePayloadType.Bool },
            new SchedulerPointDto { Id = "once", ScheduleType = ScheduleType.OneTime, TargetDateTime = DateTimeOffset.UtcNow.AddDays(-1), PayloadType = SchedulePayloadType.CustomString, CustomStringValue = "DONE" },
            new SchedulerPointDto { Id = "later", ScheduleType = ScheduleType.OneTime, TargetDateTime = DateTimeOffset.UtcNow.AddDays(1) }));

        Assert.True(DateTimeOffset.TryParse(_host.WaitForValue("sched", "iso").Value.StringValue, out _));
        // The millisecond payload must fall within the last minute up to now, so it is the Unix
        // time of the firing moment, not an elapsed count.
        Assert.InRange(_host.WaitForValue("sched", "ms").Value.Int64Value!.Value, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Midnight UTC has already passed today, and the empty day list puts no day restriction on
        // the point, so the daily point is expected to fire soon after start.
        Assert.Equal(true, _host.WaitForValue("sched", "daily").Value.BoolValue);
        Assert.Equal("DONE", _host.WaitForValue("sched", "once").Value.StringValue);
        // This is checked only after the other values have arrived, so the evaluator has had those
        // ticks in which it could have fired the future point.
        Assert.DoesNotContain(_host.Values, v => v.Value.ItemId == "later");

        // A direct read returns the same custom string that was published for the past one-time
        // point.
        Assert.Equal("DONE", (await adapter.ReadAsync(new SourceReadRequest { ItemId = "once" })).ItemValue!.Value.StringValue);
        // The catalog lists all five configured points, including the one that never fired.
        Assert.Equal(5, (await adapter.BrowseCatalogAsync(false))!.Items.Count);
        Assert.True((await adapter.TestConnectionAsync()).Success);
    }

    [Fact]
    public async Task A_write_fires_the_point_by_hand()
    {
        var adapter = await _host.UpsertAsync(Source(new SchedulerPointDto { Id = "manual", ScheduleType = ScheduleType.OneTime, PayloadType = SchedulePayloadType.Int32, CustomIntValue = 42 }));
        // The boolean written here is not what gets published; the point's own Int32 payload, 42,
        // is.
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "manual", Value = SourceValueData.FromBool(true) })).Success);
        Assert.Equal(42, _host.WaitForValue("sched", "manual").Value.Int32Value);
        // A write to an id that matches no point reports failure instead of throwing.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "nope" })).Success);
    }

    [Fact]
    public async Task Editor_save_upserts_the_source_with_its_points()
    {
        var definition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.scheduler");
        // Passing null as the definition yields an editor for a new source.
        var vm = (SchedulerSourceEditViewModel)definition.CreateEditorViewModel(_host.Host, null)!;
        // Setting a cron expression fills the preview text right away, before any schedule type is
        // chosen.
        var point = new SchedulerPointEditViewModel { CronExpression = "*/5 * * * *" };
        Assert.StartsWith("Valid Cron. Next occurrence (UTC)", point.CronPreviewText);
        // The saved point is an interval point, so its value appears without waiting for a cron
        // minute.
        point.SelectedScheduleType = ScheduleType.Interval;
        point.Id = "edited";
        // GetDto copies the point editor's state into a DTO; the source editor holds DTOs, not
        // point view models.
        vm.Points.Add(point.GetDto());
        vm.Name = "sched";
        var saved = false;
        vm.Saved += () => saved = true;
        // The command raises Saved, and the new source then runs in the host and publishes under
        // the name set above.
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.True(saved);
        Assert.NotNull(_host.WaitForValue("sched", "edited").Value.StringValue);

        var once = new SchedulerPointDto { ScheduleType = ScheduleType.OneTime, TargetDateTime = new DateTimeOffset(new DateTime(2026, 1, 1, 10, 15, 30)) };
        // A target built from an unspecified-kind DateTime carries the local offset, and a round
        // trip through the point editor must keep it, including its seconds.
        Assert.Equal(once.TargetDateTime, new SchedulerPointEditViewModel(once).GetDto().TargetDateTime);
        // A bare hour typed as "9" parses to a TimeSpan of nine hours.
        Assert.Equal(TimeSpan.FromHours(9), new SchedulerPointEditViewModel { TargetTimeStr = "9" }.GetDto().TargetTime);
    }

    [Fact]
    public async Task The_tick_follows_the_evaluation_interval()
    {
        var source = Source(new SchedulerPointDto { Id = "tick", ScheduleType = ScheduleType.Interval, IntervalSeconds = 1 });
        // The point is due every second, but the two-second evaluation interval limits how often
        // points are checked.
        source.Settings["EvaluationIntervalSeconds"] = "2";
        await _host.UpsertAsync(source);
        await Task.Delay(1400);
        // After 1.4 s, less than one evaluation interval, nothing may have been published yet; the
        // wait below shows the value still arrives.
        Assert.DoesNotContain(_host.Values, v => v.Value.ItemId == "tick");
        _host.WaitForValue("sched", "tick");
    }

    [Fact]
    public void The_evaluator_fires_each_schedule_type_once_when_due()
    {
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        // This instant is a Monday in winter, when Berlin is one hour ahead of UTC.
        var monday0830 = new DateTimeOffset(2026, 12, 14, 7, 30, 0, TimeSpan.Zero); // 08:30 in Berlin
        var daily = new SchedulerPointDto { ScheduleType = ScheduleType.DailyTime, TargetTime = new TimeSpan(8, 0, 0), DaysOfWeek = [DayOfWeek.Monday] };
        // The daily 08:00 Monday point fires at 08:30 local with no earlier firing. It does not
        // fire after a firing 20 minutes earlier, an hour before (07:30 local), or on the Tuesday.
        Assert.True(ScheduleEvaluator.ShouldFire(daily, monday0830, null, berlin));
        Assert.False(ScheduleEvaluator.ShouldFire(daily, monday0830, monday0830.AddMinutes(-20), berlin));
        Assert.False(ScheduleEvaluator.ShouldFire(daily, monday0830.AddHours(-1), null, berlin));
        Assert.False(ScheduleEvaluator.ShouldFire(daily, monday0830.AddDays(1), null, berlin));

        var cron = new SchedulerPointDto { ScheduleType = ScheduleType.Cron, CronExpression = "0 8 * * *" };
        var eight = new DateTimeOffset(2026, 12, 14, 7, 0, 0, TimeSpan.Zero); // 08:00 in Berlin
        // Cron is read in the given zone: 07:00 UTC is 08:00 in Berlin and matches "0 8 * * *",
        // while in UTC the same instant is 07:00 and does not match. A last firing at that instant
        // blocks a repeat, and an unparsable expression never fires.
        Assert.True(ScheduleEvaluator.ShouldFire(cron, eight, null, berlin));
        Assert.False(ScheduleEvaluator.ShouldFire(cron, eight, eight, berlin));
        Assert.False(ScheduleEvaluator.ShouldFire(cron, eight, null, TimeZoneInfo.Utc));
        Assert.False(ScheduleEvaluator.ShouldFire(new SchedulerPointDto { ScheduleType = ScheduleType.Cron, CronExpression = "bad" }, eight, null, berlin));

        var once = new SchedulerPointDto { ScheduleType = ScheduleType.OneTime, TargetDateTime = eight };
        // A one-time point fires from its target onward, not one second before, and never again
        // once it has fired at that instant.
        Assert.True(ScheduleEvaluator.ShouldFire(once, eight, null, berlin));
        Assert.False(ScheduleEvaluator.ShouldFire(once, eight.AddSeconds(-1), null, berlin));
        Assert.False(ScheduleEvaluator.ShouldFire(once, eight, eight, berlin));

        var interval = new SchedulerPointDto { ScheduleType = ScheduleType.Interval, IntervalSeconds = 10 };
        // With a 10 s interval, 9 s since the last firing is too soon, yet 9.98 s counts as due,
        // so the check tolerates a tick arriving somewhat early but less than a second early.
        Assert.False(ScheduleEvaluator.ShouldFire(interval, eight, eight.AddSeconds(-9), berlin));
        Assert.True(ScheduleEvaluator.ShouldFire(interval, eight, eight.AddSeconds(-9.98), berlin)); // a tick 20 ms early
        // A disabled point never fires, even with no previous firing.
        Assert.False(ScheduleEvaluator.ShouldFire(new SchedulerPointDto { ScheduleType = ScheduleType.Interval, Enabled = false }, eight, null, berlin));
        // An unknown zone id falls back to the machine's local zone instead of throwing.
        Assert.Equal(TimeZoneInfo.Local, ScheduleEvaluator.ResolveTimeZone("No/Such_Zone"));
    }

}
