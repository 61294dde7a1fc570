/*
 * Redacts detection boxes in place on the caller's image: each box is clipped to the image bounds,
 * boxes left with no area are skipped, and the rest are pixelated, filled or blurred in turn by
 * the one style the options name, after which a single debug line is logged.
 */
using System;
using System.Collections.Generic;
using ElviZo.Logging;
using Norrelio.Plugin.ImageProcessors.Backend.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Norrelio.Plugin.ImageProcessors.Backend.Engine
{
    /// <summary>Hides each detected box in the image with the options' redaction style.</summary>
    public static class ImageBlurringProcessor
    {
        public static void ApplyRedaction(Image<Rgba32> image, List<DetectionResult> detections, ImageProcessOptions options, IAviLogger logger)
        {
            var bounds = new Rectangle(0, 0, image.Width, image.Height);
            foreach (var d in detections)
            {
                // Clipping keeps partly outside boxes usable: a box at X -20 with width 50 becomes
                // X 0 with width 30, and a box wholly outside comes back empty.
                var box = Rectangle.Intersect(bounds, new Rectangle(d.X, d.Y, d.Width, d.Height));
                if (box.Width <= 0 || box.Height <= 0) continue;
                switch (options.RedactionStyle)
                {
                    // Example: PixelSize 0 on a 50x30 box gives cells of 2, and PixelSize 40 gives
                    // cells of 30.
                    case RedactionStyle.Pixelate:
                        // A cell is at most as large as the region's shorter side.
                        image.Mutate(c => c.Pixelate(Math.Min(Math.Max(2, options.PixelSize), Math.Min(box.Width, box.Height)), box));
                        break;
                    case RedactionStyle.SolidColor:
                        // Writes opaque black straight into the clipped rows; the pixel size and
                        // blur settings play no part here.
                        image.ProcessPixelRows(rows =>
                        {
                            for (var y = box.Top; y < box.Bottom; y++)
                                rows.GetRowSpan(y).Slice(box.Left, box.Width).Fill(new Rgba32(0, 0, 0, 255));
                        });
                        break;
                    default:
                        // Any other style blurs, with a radius of at least 1.
                        image.Mutate(c => c.GaussianBlur(Math.Max(1, options.BlurRadius), box));
                        break;
                }
            }
            logger.Debug($"[ImageProcessors] Redacted {detections.Count} regions with {options.RedactionStyle}.");
        }
    }
}
