/*
 * Runs an ONNX box-detection model on an image and returns padded, clamped boxes in image pixels.
 * A detector loads at most one model file when it is constructed; without one it reports itself
 * unavailable, and DetectAsync throws. DetectAsync runs on the thread pool: it detects on the
 * whole image and, if asked, on four quadrants, then merges all boxes by non-maximum suppression
 * before Filter applies the size and shape limits. Detect builds the input tensor, runs the
 * session and maps boxes back; the two subclasses only fix the detection kind and the file-name
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElviZo.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Norrelio.Plugin.ImageProcessors.Backend.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Norrelio.Plugin.ImageProcessors.Backend.Engine
{
    /// <summary>Finds faces with the custom model folder's face*.onnx.</summary>
    public sealed class OnnxFaceDetector : OnnxDetector
    {
        public OnnxFaceDetector(string? customFolder, IAviLogger logger) : base(DetectionType.Face, "face", customFolder, logger) { }
    }

    /// <summary>Finds licence plates with the custom model folder's plate*.onnx.</summary>
    public sealed class OnnxPlateDetector : OnnxDetector
    {
        public OnnxPlateDetector(string? customFolder, IAviLogger logger) : base(DetectionType.LicensePlate, "plate", customFolder, logger) { }
    }

    /// <summary>
    /// An ONNX box detector. The model takes one float image tensor [1, 3, H, W] (H and W from
    /// the model; 640 where they are dynamic) and gives boxes [1, N, 5+] or [N, 5+] as x1, y1, x2,
    /// y2, score in the input tensor's pixels. The image is letterboxed or stretched to the input,
    /// scaled to 0–1 or left 0–255, as RGB or BGR; boxes go back to image pixels, then pass the
    /// confidence threshold, non-maximum suppression, padding and the area and aspect filters.
    /// With multi-scale inference the four image quadrants are detected as well.
    /// </summary>
    public abstract class OnnxDetector : IImageDetectionEngine, IDisposable
    {
        /// <summary>
        /// Used for each input side the model leaves dynamic, and for both sides when the input is
        /// not 4-dimensional.
        /// </summary>
        private const int DefaultInputSize = 640;
        private readonly InferenceSession? _session;
        private readonly IAviLogger _logger;

        protected OnnxDetector(DetectionType type, string modelPrefix, string? customFolder, IAviLogger logger)
        {
            EngineType = type;
            _logger = logger ?? NullAviLogger.Instance;
            // Picks the first .onnx file in name order, ignoring case, whose name starts with the
            // prefix; with face.onnx and face_v2.onnx present, face.onnx wins because '.' sorts
            // before '_'.
            var model = string.IsNullOrWhiteSpace(customFolder) || !Directory.Exists(customFolder)
                ? null
                : Directory.GetFiles(customFolder, "*.onnx").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault(f => Path.GetFileName(f).StartsWith(modelPrefix, StringComparison.OrdinalIgnoreCase));
            if (model == null)
            {
                _logger.Warn($"[ImageProcessors] No {modelPrefix} model (*.onnx named {modelPrefix}*) in '{customFolder ?? "(none)"}': the {type} pass is skipped.");
                // Returning without a session keeps the object usable for the IsAvailable check;
                // DetectAsync on it throws InvalidOperationException.
                return;
            }
            _session = new InferenceSession(model);
        }

        public DetectionType EngineType { get; }
        public bool IsAvailable => _session != null;

        public Task<List<DetectionResult>> DetectAsync(Image<Rgba32> image, ImageProcessOptions options, CancellationToken ct = default) =>
            Task.Run(() =>
            {
                var session = _session ?? throw new InvalidOperationException($"The {EngineType} detector has no model.");
                var boxes = Detect(session, image, new Rectangle(0, 0, image.Width, image.Height), options);
                if (options.MultiScaleInference)
                {
                    // Integer halves give the right and bottom tiles the odd remainder: a 101x75
                    // image makes tiles 50 and 51 wide and 37 and 38 high. Tile boxes come back in
                    // full-image pixels, so NMS can merge them with the boxes from the full pass.
                    int hw = image.Width / 2, hh = image.Height / 2;
                    foreach (var tile in new[] { new Rectangle(0, 0, hw, hh), new Rectangle(hw, 0, image.Width - hw, hh), new Rectangle(0, hh, hw, image.Height - hh), new Rectangle(hw, hh, image.Width - hw, image.Height - hh) })
                    {
                        // Cancellation is checked only between tile runs; a session call already
                        // running is not interrupted.
                        ct.ThrowIfCancellationRequested();
                        if (tile.Width > 0 && tile.Height > 0) boxes.AddRange(Detect(session, image, tile, options));
                    }
                }
                return Filter(NonMaxSuppression(boxes, options.IoUThreshold), image.Width, image.Height, options, EngineType);
            }, ct);

        private static List<(RectangleF Box, float Score)> Detect(InferenceSession session, Image<Rgba32> image, Rectangle region, ImageProcessOptions options)
        {
            var input = session.InputMetadata.First();
            var dims = input.Value.Dimensions;
            // Sides at or below zero mark dynamic dimensions, so an input of [1,3,-1,-1] runs at
            // 640x640.
            int height = dims.Length == 4 && dims[2] > 0 ? dims[2] : DefaultInputSize;
            int width = dims.Length == 4 && dims[3] > 0 ? dims[3] : DefaultInputSize;

            // Example: a 1280x720 region into 640x640 gives scales 0.5 and about 0.889;
            // letterboxing uses 0.5 for both, giving 640x360 with padY 140, while stretching fills
            // all of 640x640 with no padding.
            float scaleX = (float)width / region.Width, scaleY = (float)height / region.Height;
            if (options.EnableLetterboxing) scaleX = scaleY = Math.Min(scaleX, scaleY);
            int resizedW = Math.Max(1, (int)Math.Round(region.Width * scaleX)), resizedH = Math.Max(1, (int)Math.Round(region.Height * scaleY));
            int padX = (width - resizedW) / 2, padY = (height - resizedH) / 2;

            // Cropping and resizing a clone leaves the caller's image unchanged.
            using var resized = image.Clone(c => c.Crop(region).Resize(resizedW, resizedH));
            var data = new float[3 * width * height];
            var scale = options.UseZeroToOneNormalization ? 1f / 255f : 1f;
            var plane = width * height;
            // Prefills every channel with gray 114, scaled like the pixels, so the letterbox
            // borders hold that value; pixels then overwrite the centred area.
            for (var i = 0; i < plane; i++) data[i] = data[plane + i] = data[2 * plane + i] = 114f * scale;
            resized.ProcessPixelRows(rows =>
            {
                for (var y = 0; y < resizedH; y++)
                {
                    var row = rows.GetRowSpan(y);
                    for (var x = 0; x < resizedW; x++)
                    {
                        var p = row[x];
                        // Planar CHW layout: each channel is one width*height plane, and the
                        // resized image sits offset by the padding.
                        var at = (y + padY) * width + x + padX;
                        data[at] = (options.SwapBgr ? p.B : p.R) * scale;
                        data[plane + at] = p.G * scale;
                        data[2 * plane + at] = (options.SwapBgr ? p.R : p.B) * scale;
                    }
                }
            });

            using var results = session.Run(new[] { NamedOnnxValue.CreateFromTensor(input.Key, new DenseTensor<float>(data, new[] { 1, 3, height, width })) });
            var output = results.First().AsTensor<float>();
            var shape = output.Dimensions.ToArray();
            // Accepts [1, N, F] or [N, F] outputs; only the first batch entry is read, and rows
            // with fewer than five fields produce no box.
            int rowsCount = shape.Length == 3 ? shape[1] : shape[0], fields = shape[^1];
            var values = output.ToArray();
            var boxes = new List<(RectangleF, float)>();
            for (var r = 0; r < rowsCount && fields >= 5; r++)
            {
                var o = r * fields;
                var score = values[o + 4];
                if (score < options.ConfidenceThreshold) continue;
                // Undoes the padding and scaling, then shifts by the region origin: with padY 140
                // and scale 0.5, a model y of 240 becomes image y 200 in the whole-image pass.
                float x1 = (values[o] - padX) / scaleX + region.X, y1 = (values[o + 1] - padY) / scaleY + region.Y;
                float x2 = (values[o + 2] - padX) / scaleX + region.X, y2 = (values[o + 3] - padY) / scaleY + region.Y;
                boxes.Add((RectangleF.FromLTRB(x1, y1, x2, y2), score));
            }
            return boxes;
        }

        /// <summary>Keeps the best-scoring box of each group that overlaps more than the IoU threshold.</summary>
        private static List<(RectangleF Box, float Score)> NonMaxSuppression(List<(RectangleF Box, float Score)> boxes, float iouThreshold)
        {
            var kept = new List<(RectangleF Box, float Score)>();
            foreach (var candidate in boxes.OrderByDescending(b => b.Score))
            {
                // Greedy: a candidate survives only if its IoU with every kept, higher-scoring box
                // is at most the threshold, so at 0.45 a box that overlaps a kept one at 0.5 is
                // dropped.
                if (kept.All(k => IoU(k.Box, candidate.Box) <= iouThreshold)) kept.Add(candidate);
            }
            return kept;
        }

        private static float IoU(RectangleF a, RectangleF b)
        {
            // Disjoint boxes intersect as an empty rectangle, so their IoU is 0; a zero union from
            // degenerate boxes also yields 0 rather than a division by zero.
            var inter = RectangleF.Intersect(a, b);
            var i = inter.Width * inter.Height;
            var union = a.Width * a.Height + b.Width * b.Height - i;
            return union <= 0 ? 0 : i / union;
        }

        /// <summary>Pads each box, clamps it to the image and drops boxes outside the area and aspect limits.</summary>
        private static List<DetectionResult> Filter(List<(RectangleF Box, float Score)> boxes, int imageWidth, int imageHeight, ImageProcessOptions options, DetectionType type)
        {
            var results = new List<DetectionResult>();
            var imageArea = (float)imageWidth * imageHeight;
            foreach (var (box, score) in boxes)
            {
                if (box.Width <= 0 || box.Height <= 0) continue;
                var areaPercent = box.Width * box.Height / imageArea * 100f;
                var aspect = box.Width / box.Height;
                if (areaPercent < options.MinBoxAreaPercent || areaPercent > options.MaxBoxAreaPercent) continue;
                if (aspect < options.MinAspectRatio || aspect > options.MaxAspectRatio) continue;
                // Example: on a 1000x1000 image a 100x50 box at (200, 300) covers 0.5% with aspect
                // 2, and 10% padding grows it by 10 and 5 per side to (190, 295)-(310, 355), which
                // is 120x60.
                float padW = box.Width * options.PaddingPercent / 100f, padH = box.Height * options.PaddingPercent / 100f;
                var x1 = (int)Math.Max(0, Math.Floor(box.Left - padW));
                var y1 = (int)Math.Max(0, Math.Floor(box.Top - padH));
                var x2 = (int)Math.Min(imageWidth, Math.Ceiling(box.Right + padW));
                var y2 = (int)Math.Min(imageHeight, Math.Ceiling(box.Bottom + padH));
                // Floor and ceiling round outward; a box wholly outside the image clamps to x2 <=
                // x1 or y2 <= y1 and is dropped.
                if (x2 > x1 && y2 > y1) results.Add(new DetectionResult(type, score, x1, y1, x2 - x1, y2 - y1));
            }
            return results;
        }

        public void Dispose() => _session?.Dispose();
    }
}
