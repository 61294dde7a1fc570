/*
 * Runs the image processors source through the host on a 64×64 checkerboard PNG, using ONNX models
 * that the test writes byte by byte into a temporary folder. Each test upserts the source with a
 * model folder and a redaction style. It then sends a JSON payload as a write or a command to a
 * processing item. Finally it compares input and output pixels against the model boxes and reads
 * the completion values published under notif:EVENT keys. Model builds the protobuf from small
 * helpers: Raw writes a base-128 varint, Varint and Field put a tag in front, and Bytes joins the
 * parts.
 */
using System.Text.Json;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.ImageProcessors.Backend.Engine;
using Norrelio.Plugin.ImageProcessors.Backend.Models;
using Norrelio.Plugin.ImageProcessors.Frontend;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>
/// Part 020, image processors, run through the host with tiny ONNX models the test writes: each
/// answers fixed boxes for a 64×64 input (the face model: a box, a weaker overlapping one NMS
/// drops, and one under the confidence threshold; the plate model: one wide box).
/// </summary>
public sealed class ImageProcessorsTests : HostTests
{
    /// <summary>
    /// Regions given as x, y, width and height. Face matches the first face box, corners 8,8 to
    /// 24,24: a width and height of 24-8=16. Plate matches the box 30,40 to 60,52: a width of 30
    /// and a height of 12.
    /// </summary>
    private static readonly Rectangle Face = new(8, 8, 16, 16), Plate = new(30, 40, 30, 12);
    /// <summary>
    /// Each test instance gets its own folder for the models, inputs and outputs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string _models;

    public ImageProcessorsTests()
    {
        _models = Directory.CreateDirectory(Path.Combine(_dir, "models")).FullName;
        // Each group of five floats is one box: two corners, then a score. The second box (score
        // 0.8) overlaps the first, and the third has a score of only 0.3.
        File.WriteAllBytes(Path.Combine(_models, "face.onnx"), Model([8, 8, 24, 24, 0.9f, 9, 9, 25, 25, 0.8f, 40, 40, 56, 48, 0.3f]));
        File.WriteAllBytes(Path.Combine(_models, "plate.onnx"), Model([30, 40, 60, 52, 0.95f]));
    }

    /// <summary>A checkerboard PNG, so any redaction changes the pixels it covers.</summary>
    private string Picture(string name = "in.png")
    {
        using var image = new Image<Rgba32>(64, 64);
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < 64; y++)
            {
                var row = rows.GetRowSpan(y);
                // A pixel is white when x+y is even, so neighbouring pixels always differ in
                // colour.
                for (var x = 0; x < 64; x++) row[x] = (x + y) % 2 == 0 ? new Rgba32(255, 255, 255) : new Rgba32(0, 0, 0);
            }
        });
        var path = Path.Combine(_dir, name);
        image.SaveAsPng(path);
        return path;
    }

    private Task<ISourceAdapter> Upsert(string modelFolder, string style = "SolidColor") => _host.UpsertAsync(new SourceDto
    {
        Name = "redact", SourceType = "norrelio.plugin.imageprocessors",
        Settings = { ["CustomModelFolder"] = modelFolder, ["RedactionStyle"] = style, ["PaddingPercent"] = "0" },
    });

    private static Task<SourceWriteResult> Write(ISourceAdapter adapter, string item, object payload) =>
        adapter.WriteAsync(new SourceWriteRequest { ItemId = item, Value = SourceValueData.FromString(JsonSerializer.Serialize(payload)) });

    /// <summary>The pixels that differ between the input and the output.</summary>
    private static List<Point> Changed(string input, string output)
    {
        using var a = Image.Load<Rgba32>(input);
        using var b = Image.Load<Rgba32>(output);
        var changed = new List<Point>();
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
                if (!a[x, y].Equals(b[x, y])) changed.Add(new Point(x, y));
        return changed;
    }

    [Theory]
    [InlineData("imageprocessor:blur_faces", "event:blur_faces", 1, 0, "GaussianBlur")]
    [InlineData("imageprocessor:blur_plates", "event:blur_plates", 0, 1, "Pixelate")]
    [InlineData("imageprocessor:anonymize_all", "event:anonymize_all", 1, 1, "SolidColor")]
    public async Task Each_route_redacts_its_regions_and_publishes_its_completion_event(string item, string eventKey, int faces, int plates, string style)
    {
        var adapter = await Upsert(_models, style);
        var input = Picture();
        var output = Path.Combine(_dir, "out.png");
        var result = await Write(adapter, item, new { path = input, outputFilePath = output, OutputFormat = "Png" });
        Assert.True(result.Success, result.Error);

        var expected = new List<Rectangle>();
        if (faces > 0) expected.Add(Face);
        if (plates > 0) expected.Add(Plate);
        var changed = Changed(input, output);
        // Every changed pixel must lie inside an expected box. The NMS-dropped face box reaches
        // column and row 24, outside Face's range of 8 to 23, so drawing it would fail this check.
        Assert.All(changed, p => Assert.Contains(expected, r => r.Contains(p)));
        // Every expected box must contain at least one changed pixel, which shows that each region
        // was actually redacted.
        Assert.All(expected, r => Assert.Contains(changed, r.Contains));

        // Each route publishes its counts, output path and success flag as separate items under
        // its own event key.
        Assert.Equal(faces, _host.WaitForValue("redact", $"notif:EVENT:{eventKey}:TotalFacesDetected").Value.Int32Value);
        Assert.Equal(plates, _host.WaitForValue("redact", $"notif:EVENT:{eventKey}:TotalPlatesDetected").Value.Int32Value);
        Assert.Equal(output, _host.WaitForValue("redact", $"notif:EVENT:{eventKey}:OutputFilePath").Value.StringValue);
        Assert.True(_host.WaitForValue("redact", $"notif:EVENT:{eventKey}:Success").Value.BoolValue);
    }

    [Fact]
    public async Task Without_a_model_the_pass_is_skipped_and_the_input_is_rewritten_in_place()
    {
        // A new empty folder provides no models, yet the write still succeeds with zero
        // detections.
        var adapter = await Upsert(Directory.CreateTempSubdirectory().FullName);
        var input = Picture();
        var result = await Write(adapter, "imageprocessor:anonymize_all", new { path = input });
        Assert.True(result.Success, result.Error);
        var output = JsonSerializer.Deserialize<ProcessingOutput>(result.ReadBackValue!.Value.StringValue!)!;
        // With no output path given, the reported OutputFilePath is the input path itself.
        Assert.Equal((0, 0, input), (output.TotalFacesDetected, output.TotalPlatesDetected, output.OutputFilePath));
        // A PNG file starts with byte 0x89, so a first byte of 0xFF shows that the file at the
        // input path was written anew.
        Assert.Equal(0xFF, File.ReadAllBytes(input)[0]);
    }

    [Fact]
    public async Task A_custom_run_takes_its_options_from_the_call_and_execute_takes_a_path()
    {
        var adapter = await Upsert(_models);
        var input = Picture();
        var output = Path.Combine(_dir, "custom.png");
        // A threshold of 0.99 is above the plate box's score of 0.95, so no plate is found.
        // ProcessFaces false keeps the face box out as well.
        var custom = await Write(adapter, "imageprocessor:process_custom", new { FilePath = input, OutputFilePath = output, ProcessFaces = false, ProcessLicensePlates = true, OutputFormat = "Png", ConfidenceThreshold = 0.99 });
        Assert.Equal(0, JsonSerializer.Deserialize<ProcessingOutput>(custom.ReadBackValue!.Value.StringValue!)!.TotalPlatesDetected);
        // Without a threshold in the call, the plate box is detected, and only pixels inside Plate
        // may change.
        await Write(adapter, "imageprocessor:process_custom", new { FilePath = input, OutputFilePath = output, ProcessFaces = false, OutputFormat = "Png" });
        Assert.All(Changed(input, output), p => Assert.True(Plate.Contains(p)));

        // ExecuteAsync takes the input as a path parameter and returns the processing output in
        // ResultValue rather than as a read-back value.
        var executed = await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "imageprocessor:blur_faces", Parameters = { ["path"] = SourceValueData.FromString(Picture("exec.png")) } });
        Assert.True(executed.Success, executed.Error);
        Assert.Equal(1, JsonSerializer.Deserialize<ProcessingOutput>(executed.ResultValue!.StringValue!)!.TotalFacesDetected);
    }

    [Fact]
    public async Task Test_connection_and_the_catalog_answer()
    {
        var adapter = await Upsert(_models);
        Assert.True((await adapter.TestConnectionAsync()).Success);
        var ids = (await adapter.BrowseCatalogAsync(true))!.Items.Select(i => i.Id).ToList();
        Assert.Contains("imageprocessor:process_custom", ids);
        Assert.Contains("event:anonymize_all", ids);
    }

    [Fact]
    public async Task The_editor_saves_the_redaction_defaults_the_adapter_uses()
    {
        var definition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.imageprocessors");
        var vm = (ImageProcessorsSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, null)!;
        (vm.Name, vm.CustomModelFolder, vm.RedactionStyle, vm.PaddingPercent) = ("redact", _models, RedactionStyle.Pixelate, 0);
        await vm.SaveCommand.ExecuteAsync(null);
        var input = Picture();
        var output = Path.Combine(_dir, "pixelated.png");
        Assert.True((await Write(_host.Host.Sources.Find("redact")!, "imageprocessor:blur_faces", new { path = input, outputFilePath = output, OutputFormat = "Png" })).Success);
        Assert.NotEmpty(Changed(input, output));
        // A second editor is loaded from the saved definition, so the asserted values come back
        // through the settings round trip.
        var loaded = (ImageProcessorsSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, _host.Host.Sources.GetDefinitions().Single())!;
        Assert.Equal((RedactionStyle.Pixelate, _models), (loaded.RedactionStyle, loaded.CustomModelFolder));
    }

    /// <summary>An ONNX model (protobuf written by hand): input "images" float [1,3,64,64], output the given boxes [1,N,5].</summary>
    private static byte[] Model(float[] boxes)
    {
        // Five floats per box, so the 15 face floats give n = 3.
        var n = boxes.Length / 5;
        byte[] Shape(params long[] dims) => Bytes(dims.Select(d => Field(1, Varint(1, d))).ToArray());
        byte[] TensorType(params long[] dims) => Field(1, Bytes(Varint(1, 1), Field(2, Shape(dims))));
        byte[] ValueInfo(string name, params long[] dims) => Bytes(Field(1, Text(name)), Field(2, TensorType(dims)));
        // The box floats are stored as one constant tensor of shape n×5 named "boxes", holding the
        // raw bytes from BitConverter.
        var initializer = Bytes(Varint(1, 1), Varint(1, n), Varint(1, 5), Varint(2, 1), Field(4, boxes.SelectMany(BitConverter.GetBytes).ToArray()), Field(8, Text("boxes")));
        // A single Identity node copies the "boxes" constant to "output". The model therefore
        // ignores the image and always yields the same boxes.
        var node = Bytes(Field(1, Text("boxes")), Field(2, Text("output")), Field(4, Text("Identity")));
        // The graph declares the input "images" as 1×3×64×64 and the output as 1×n×5, matching
        // what the processors feed in and read back.
        var graph = Bytes(Field(1, node), Field(2, Text("g")), Field(5, initializer), Field(11, ValueInfo("images", 1, 3, 64, 64)), Field(12, ValueInfo("output", 1, n, 5)));
        return Bytes(Varint(1, 7), Field(7, graph), Field(8, Varint(2, 13)));
    }

    private static byte[] Text(string s) => System.Text.Encoding.UTF8.GetBytes(s);
    private static byte[] Bytes(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    /// <summary>
    /// Writes 7 bits per byte, low bits first, and sets the high bit on every byte except the last.
    /// For example, 300 gives 0xAC then 0x02. Because it is a do-while, 0 still writes a single 0
    /// byte.
    /// </summary>
    private static byte[] Raw(ulong v) { var b = new List<byte>(); do { var x = (byte)(v & 0x7F); v >>= 7; b.Add(v != 0 ? (byte)(x | 0x80) : x); } while (v != 0); return b.ToArray(); }
    /// <summary>
    /// The tag is the field number shifted left by 3 with wire type 0 (varint), followed by the
    /// value.
    /// </summary>
    private static byte[] Varint(int field, long value) => Bytes(Raw((ulong)(field << 3)), Raw((ulong)value));
    /// <summary>
    /// Wire type 2 is a length-delimited field. Field(2, Text("g")) gives 0x12, then length 0x01,
    /// then 0x67.
    /// </summary>
    private static byte[] Field(int field, byte[] content) => Bytes(Raw((ulong)(field << 3 | 2)), Raw((ulong)content.Length), content);
}
