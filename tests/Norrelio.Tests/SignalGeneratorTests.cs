/*
 * Tests the signal generator source through the host and its SignalMathEngine directly. Source
 * builds a definition with a 20 ms base interval, a time scale of 1 and the points as JSON. Point
 * names each point after its generator type, so item ids equal enum names. The host tests check
 * published value types, the Control/ items that change a running source, and the catalog. The
 * engine test feeds fixed times and ticks and checks the computed numbers.
 */
using System.Text.Json;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.SignalGenerator.Backend;
using Norrelio.Plugin.SignalGenerator.Contracts;

namespace Norrelio.Tests;

/// <summary>Part 012, signal generator, run through the host.</summary>
public sealed class SignalGeneratorTests : HostTests
{

    /// <summary>
    /// autoStart decides whether the source publishes right after the upsert or waits for
    /// Control/Enabled to be set.
    /// </summary>
    private static SourceDto Source(bool autoStart, params SignalPointDto[] points) => new()
    {
        Name = "sig",
        SourceType = "norrelio.plugin.signalgenerator",
        Settings =
        {
            ["signal.baseIntervalMs"] = "20",
            ["signal.timeScale"] = "1",
            ["signal.autoStart"] = autoStart.ToString(),
            ["signal.pointsJson"] = JsonSerializer.Serialize(points),
        },
    };

    /// <summary>
    /// The id is the enum name, e.g. SineWave, which the lookups in the tests rely on.
    /// </summary>
    private static SignalPointDto Point(GeneratorType generator, SourceValueType output) =>
        new() { Id = $"{generator}", GeneratorType = generator, OutputType = output };

    [Fact]
    public async Task Every_generator_publishes_values_of_its_output_type()
    {
        // One point per generator type with the output type it is tested for; any type not named
        // here gets Double.
        var points = Enum.GetValues<GeneratorType>().Select(g => Point(g, g switch
        {
            GeneratorType.SquareWave or GeneratorType.HeartbeatPulse => SourceValueType.Bool,
            GeneratorType.StepWave => SourceValueType.Int,
            GeneratorType.StateMachine or GeneratorType.SequencePlayer => SourceValueType.String,
            GeneratorType.JsonTemplate => SourceValueType.Json,
            _ => SourceValueType.Double,
        })).ToArray();
        await _host.UpsertAsync(Source(true, points));

        foreach (var p in points)
        {
            var value = _host.WaitForValue("sig", p.Id).Value;
            // Each published value must carry its configured output type and convert to a non-null
            // object.
            Assert.Equal(p.OutputType, value.ValueType);
            Assert.NotNull(value.ToObject());
        }
        // For Double output, ToObject yields a boxed double.
        Assert.IsType<double>(_host.WaitForValue("sig", "SineWave").Value.ToObject());
    }

    [Fact]
    public async Task Control_items_pause_scale_and_reset_at_run_time()
    {
        // A time scale stored as "0.5" reads the same under a comma-decimal culture.
        var source = Source(false, Point(GeneratorType.SineWave, SourceValueType.Double));
        // The culture is switched only while the upsert parses the settings and is restored right
        // after; the read of 0.5 further down confirms the parse.
        source.Settings["signal.timeScale"] = "0.5";
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        var adapter = await _host.UpsertAsync(source);
        System.Globalization.CultureInfo.CurrentCulture = culture;
        await Task.Delay(150);
        // With autoStart false, 150 ms pass, several base intervals, without any sine value.
        Assert.DoesNotContain(_host.Values, v => v.Value.ItemId == "SineWave");

        // Writing true to Control/Enabled starts publishing at run time.
        await adapter.WriteAsync(new SourceWriteRequest { ItemId = "Control/Enabled", Value = SourceValueData.FromBool(true) });
        _host.WaitForValue("sig", "SineWave");

        // A time scale of 0 is refused.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "Control/TimeScale", Value = SourceValueData.FromDouble(0) })).Success);
        // A non-boolean for Enabled is refused, and so is any id that is neither a point nor a
        // control item.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "Control/Enabled", Value = SourceValueData.FromString("x") })).Success);
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "nosuch", Value = SourceValueData.FromDouble(5) })).Success);
        // The refused zero left the scale at 0.5; a valid write of 2.5 is then read back.
        Assert.Equal(0.5, (await adapter.ReadAsync(new SourceReadRequest { ItemId = "Control/TimeScale" })).ItemValue!.Value.DoubleValue);
        await adapter.WriteAsync(new SourceWriteRequest { ItemId = "Control/TimeScale", Value = SourceValueData.FromDouble(2.5) });
        Assert.Equal(2.5, (await adapter.ReadAsync(new SourceReadRequest { ItemId = "Control/TimeScale" })).ItemValue!.Value.DoubleValue);
        // Reset accepts true and reports success.
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "Control/Reset", Value = SourceValueData.FromBool(true) })).Success);
    }

    [Fact]
    public async Task Browse_and_test_list_the_points_and_controls()
    {
        var adapter = await _host.UpsertAsync(Source(true, Point(GeneratorType.WhiteNoise, SourceValueType.Double)));
        var catalog = await adapter.BrowseCatalogAsync(false);
        // The catalog lists the points first, then the three control items in this order.
        Assert.Equal(["WhiteNoise", "Control/Enabled", "Control/TimeScale", "Control/Reset"], catalog!.Items.Select(i => i.Id));
        // The test detail counts the configured points, here one.
        Assert.Contains("1 configured signal point", (await adapter.TestConnectionAsync()).Detail);
    }

    [Fact]
    public void The_engine_follows_time_and_parameters()
    {
        var engine = new SignalMathEngine();
        var sine = Point(GeneratorType.SineWave, SourceValueType.Double);
        sine.Parameters["Amplitude"] = 10.0;
        sine.Parameters["FrequencyHz"] = 1.0;
        sine.Parameters["Offset"] = 20.0;
        // Offset 20 plus amplitude 10 times sin(2π·1 Hz·t): at t = 0.25 s the sine is 1, giving
        // 30; at 0.75 s it is −1, giving 10.
        Assert.Equal(30.0, engine.EvaluatePoint(sine, 0.25, 1).DoubleValue!.Value, 6);
        Assert.Equal(10.0, engine.EvaluatePoint(sine, 0.75, 1).DoubleValue!.Value, 6);

        var square = Point(GeneratorType.SquareWave, SourceValueType.Bool);
        Assert.Equal(true, engine.EvaluatePoint(square, 0.1, 1).BoolValue);
        // With no parameters set, the square wave is high at 0.1 s and low at 1.5 s.
        Assert.Equal(false, engine.EvaluatePoint(square, 1.5, 1).BoolValue);

        var sequence = Point(GeneratorType.SequencePlayer, SourceValueType.Double);
        sequence.Parameters["RawSequenceData"] = "10,20,30";
        sequence.Parameters["Interpolation"] = "Linear";
        sequence.Parameters["PlayMode"] = "OneShot";
        // With linear interpolation over 10, 20, 30, OneShot holds the last value once t = 2.5
        // runs past the end.
        Assert.Equal(30.0, engine.EvaluatePoint(sequence, 2.5, 1).DoubleValue!.Value, 6);
        sequence.Parameters["PlayMode"] = "PingPong";
        // PingPong runs forward and back, so t = 3.5 lands halfway between 10 and 20 on the way
        // back, giving 15.
        Assert.Equal(15.0, engine.EvaluatePoint(sequence, 3.5, 1).DoubleValue!.Value, 6);

        // A state machine point with no parameters evaluates to false when asked for Bool.
        Assert.Equal(false, engine.EvaluatePoint(Point(GeneratorType.StateMachine, SourceValueType.Bool), 1, 1).BoolValue);

        var template = Point(GeneratorType.JsonTemplate, SourceValueType.Json);
        template.Parameters["TemplateText"] = "{\"tick\": {Tick}, \"other\": {x}}";
        var json = engine.EvaluatePoint(template, 0, 7, new Dictionary<string, SourceValueData> { ["x"] = SourceValueData.FromInt32(5) });
        // {Tick} takes the tick argument, 7, and {x} the extra input named x, 5; the rest of the
        // template is kept as written.
        Assert.Equal("{\"tick\": 7, \"other\": 5}", json.JsonValue);
    }

}
