/*
 * Contract for one detection engine: it reports its detection kind and whether it is usable, and
 * asynchronously returns the regions it finds in an RGBA image under the given options.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Norrelio.Plugin.ImageProcessors.Backend.Models;

namespace Norrelio.Plugin.ImageProcessors.Backend.Engine
{
    public interface IImageDetectionEngine
    {
        DetectionType EngineType { get; }
        bool IsAvailable { get; }
        Task<List<DetectionResult>> DetectAsync(Image<Rgba32> image, ImageProcessOptions options, CancellationToken ct = default);
    }
}
