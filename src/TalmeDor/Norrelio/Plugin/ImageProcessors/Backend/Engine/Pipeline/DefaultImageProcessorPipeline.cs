/*
 * Runs one redaction job from start to end. It loads an RGBA image from bytes, Base64 or a file,
 * detects faces and then license plates, redacts every found region, and encodes the result. The
 * encoded bytes are always returned, and they are also written to disk or returned as Base64. The
 * face and plate detectors are shared state, built lazily for one model folder and swapped only by
 * EnsureDetectors. A one-slot semaphore makes loading and detection exclusive for each instance,
 * while redaction and encoding can overlap with the next job. Failures inside a job are caught and
 * reported through ProcessingOutput instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using Norrelio.Plugin.ImageProcessors.Backend.Models;
using ElviZo.Logging;

namespace Norrelio.Plugin.ImageProcessors.Backend.Engine.Pipeline
{
    public class DefaultImageProcessorPipeline : IDisposable
    {
        private readonly IAviLogger _logger;
        private OnnxFaceDetector _faceDetector;
        private OnnxPlateDetector _plateDetector;
        /// <summary>
        /// Folder the current detectors were built from; null means no custom folder, which is
        /// logged as embedded defaults.
        /// </summary>
        private string _currentCustomFolder;
        /// <summary>
        /// Guards the rebuild in EnsureDetectors, which PreloadDetectors can reach without holding
        /// the detection gate.
        /// </summary>
        private readonly object _detectorLock = new object();
        // One job at a time builds and uses the detectors, so a job with another model folder
        // cannot replace or dispose them while they detect.
        private readonly SemaphoreSlim _detectionGate = new SemaphoreSlim(1, 1);

        public DefaultImageProcessorPipeline(IAviLogger logger = null)
        {
            _logger = logger ?? NullAviLogger.Instance;
        }

        /// <summary>
        /// Double-checked: the unlocked test skips the lock when both detectors already exist for
        /// this folder, and the test is repeated under the lock so two callers cannot both rebuild.
        /// Folders compare case-insensitively and two nulls match, so "C:\Models" after "c:\models"
        /// reuses the detectors; any other folder disposes and replaces both.
        /// </summary>
        private void EnsureDetectors(string customFolder)
        {
            if (_faceDetector == null || _plateDetector == null || !string.Equals(_currentCustomFolder, customFolder, StringComparison.OrdinalIgnoreCase))
            {
                lock (_detectorLock)
                {
                    if (_faceDetector == null || _plateDetector == null || !string.Equals(_currentCustomFolder, customFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        // Both detectors are replaced together, even if only one is missing, so
                        // the pair always comes from one folder.
                        _faceDetector?.Dispose();
                        _plateDetector?.Dispose();

                        _currentCustomFolder = customFolder;
                        _faceDetector = new OnnxFaceDetector(customFolder, _logger);
                        _plateDetector = new OnnxPlateDetector(customFolder, _logger);
                        _logger.Info($"[ImageProcessors] Initialized ONNX Detection Engines. CustomModelFolder='{customFolder ?? "Embedded Defaults"}', FaceDetectorAvailable={_faceDetector.IsAvailable}, PlateDetectorAvailable={_plateDetector.IsAvailable}");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the detectors before the first job so that model loading does not slow that job
        /// down. Failures are only logged, and the next ExecuteAsync tries again through its own
        /// EnsureDetectors call.
        /// </summary>
        public void PreloadDetectors(string customFolder)
        {
            try
            {
                EnsureDetectors(customFolder);
                _logger.Info("[ImageProcessors] Preloaded ONNX detection engines successfully.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[ImageProcessors] Failed to preload ONNX detection engines.");
            }
        }

        /// <summary>
        /// Order matters here. The gate is taken before EnsureDetectors and held through loading
        /// and both detection passes. It is released before redaction and encoding, which touch
        /// only this call's image. Cancellation, bad input and I/O errors come back as
        /// Success=false with the exception message.
        /// </summary>
        public async Task<ProcessingOutput> ExecuteAsync(ImageProcessOptions options, CancellationToken ct = default)
        {
            var output = new ProcessingOutput();
            // Started before waiting on the gate, so ExecutionTimeMs includes time spent queued
            // behind other jobs.
            var sw = Stopwatch.StartNew();
            // Lets finally release the gate exactly once: not when WaitAsync threw or was
            // cancelled, and not a second time after the early release below.
            var gateHeld = false;
            try
            {
                await _detectionGate.WaitAsync(ct);
                gateHeld = true;
                EnsureDetectors(options.CustomModelFolder);

                var loadSw = Stopwatch.StartNew();
                // Bad Base64 or undecodable data throws into the catch; null here only means no
                // input source was given.
                using var image = LoadImage(options);
                loadSw.Stop();

                if (image == null)
                {
                    output.Success = false;
                    output.ErrorMessage = $"Failed to load image from input parameters (FilePath='{options.FilePath}').";
                    _logger.Warn($"[ImageProcessors] Image load failed after {loadSw.ElapsedMilliseconds} ms. Input='{options.FilePath}'");
                    return output;
                }

                _logger.Info($"[ImageProcessors] Start Processing. Input='{options.FilePath ?? "Memory Payload"}', Resolution={image.Width}x{image.Height}, RedactionStyle={options.RedactionStyle}, ConfidenceThreshold={options.ConfidenceThreshold}, IoUThreshold={options.IoUThreshold}, MultiScaleInference={options.MultiScaleInference}, PaddingPercent={options.PaddingPercent}, BlurRadius={options.BlurRadius}, PixelSize={options.PixelSize}, ProcessFaces={options.ProcessFaces}, ProcessPlates={options.ProcessLicensePlates}");

                var allDetections = new List<DetectionResult>();

                // Passes run one after another, faces first. A pass is skipped without error when
                // it is disabled or its detector is unavailable, and its count is then left
                // untouched.
                if (options.ProcessFaces && _faceDetector != null && _faceDetector.IsAvailable)
                {
                    var faceSw = Stopwatch.StartNew();
                    var faces = await _faceDetector.DetectAsync(image, options, ct);
                    faceSw.Stop();
                    allDetections.AddRange(faces);
                    output.TotalFacesDetected = faces.Count;
                    _logger.Debug($"[ImageProcessors] Face Detection Pass completed in {faceSw.ElapsedMilliseconds} ms. FacesFound={faces.Count}");
                }

                if (options.ProcessLicensePlates && _plateDetector != null && _plateDetector.IsAvailable)
                {
                    var plateSw = Stopwatch.StartNew();
                    var plates = await _plateDetector.DetectAsync(image, options, ct);
                    plateSw.Stop();
                    allDetections.AddRange(plates);
                    output.TotalPlatesDetected = plates.Count;
                    _logger.Debug($"[ImageProcessors] License Plate Detection Pass completed in {plateSw.ElapsedMilliseconds} ms. PlatesFound={plates.Count}");
                }

                output.Detections = allDetections;
                // Released as soon as detection ends, so the next job can rebuild or use the
                // detectors while this one redacts and encodes; clearing gateHeld stops finally
                // from releasing it again.
                _detectionGate.Release();
                gateHeld = false;

                // With no boxes, the image is re-encoded unchanged.
                if (allDetections.Count > 0)
                {
                    var redactSw = Stopwatch.StartNew();
                    ImageBlurringProcessor.ApplyRedaction(image, allDetections, options, _logger);
                    redactSw.Stop();
                    _logger.Debug($"[ImageProcessors] Redaction rendering applied in {redactSw.ElapsedMilliseconds} ms for {allDetections.Count} detection bounding boxes.");
                }

                var encodeSw = Stopwatch.StartNew();
                using (var ms = new MemoryStream())
                {
                    // Any value other than Png or Webp falls back to JPEG at quality 90.
                    switch (options.OutputFormat)
                    {
                        case OutputImageFormat.Png:
                            await image.SaveAsync(ms, new PngEncoder(), ct);
                            break;
                        case OutputImageFormat.Webp:
                            await image.SaveAsync(ms, new WebpEncoder(), ct);
                            break;
                        case OutputImageFormat.Jpeg:
                        default:
                            await image.SaveAsync(ms, new JpegEncoder { Quality = 90 }, ct);
                            break;
                    }

                    output.ResultImageBytes = ms.ToArray();

                    // An explicit OutputFilePath wins; otherwise the result overwrites the input
                    // file. Base64 is produced only when neither path is set, e.g. ImageBytes
                    // input with no OutputFilePath.
                    string targetSavePath = !string.IsNullOrWhiteSpace(options.OutputFilePath) ? options.OutputFilePath : options.FilePath;
                    if (string.IsNullOrWhiteSpace(targetSavePath))
                    {
                        output.ResultBase64 = Convert.ToBase64String(output.ResultImageBytes);
                    }
                    // Encode time includes the Base64 conversion but not the disk write.
                    encodeSw.Stop();

                    if (!string.IsNullOrWhiteSpace(targetSavePath))
                    {
                        var writeSw = Stopwatch.StartNew();
                        await WriteFileBytesWithLockRetryAsync(targetSavePath, output.ResultImageBytes, ct);
                        // Set only after the write succeeds.
                        output.OutputFilePath = targetSavePath;
                        writeSw.Stop();
                        _logger.Info($"[ImageProcessors] Redacted output file saved in place to disk in {writeSw.ElapsedMilliseconds} ms. Path='{targetSavePath}'");
                    }
                }

                output.Success = true;
            }
            catch (Exception ex)
            {
                output.Success = false;
                output.ErrorMessage = ex.Message;
            }
            finally
            {
                if (gateHeld) _detectionGate.Release();
                sw.Stop();
                output.ExecutionTimeMs = sw.ElapsedMilliseconds;

                if (output.Success)
                {
                    _logger.Info($"[ImageProcessors] Processing Complete. Success=True, ExecutionTime={output.ExecutionTimeMs} ms, Input='{options.FilePath ?? "Memory"}', Output='{output.OutputFilePath ?? "Memory"}', OutputSize={output.ResultImageBytes?.Length ?? 0} bytes, FacesFound={output.TotalFacesDetected}, PlatesFound={output.TotalPlatesDetected}");
                }
                else
                {
                    _logger.Error($"[ImageProcessors] Processing Failed. Success=False, ExecutionTime={output.ExecutionTimeMs} ms, Input='{options.FilePath}', Error='{output.ErrorMessage}'");
                }

                // Requests a generation-2 collection after every job; Optimized lets the runtime
                // skip it when it judges it not worthwhile, and blocking=false allows a background
                // collection.
                GC.Collect(2, GCCollectionMode.Optimized, false);
            }

            return output;
        }

        /// <summary>
        /// Takes the first source present: non-empty ImageBytes, then non-blank Base64Image, then
        /// an existing FilePath. An empty byte array falls through to the next source.
        /// </summary>
        private static Image<Rgba32> LoadImage(ImageProcessOptions options)
        {
            if (options.ImageBytes != null && options.ImageBytes.Length > 0)
            {
                return Image.Load<Rgba32>(options.ImageBytes);
            }

            if (!string.IsNullOrWhiteSpace(options.Base64Image))
            {
                var bytes = Convert.FromBase64String(options.Base64Image);
                return Image.Load<Rgba32>(bytes);
            }

            if (!string.IsNullOrWhiteSpace(options.FilePath) && File.Exists(options.FilePath))
            {
                var bytes = ReadFileBytesWithLockRetry(options.FilePath);
                return Image.Load<Rgba32>(bytes);
            }

            return null;
        }

        /// <summary>
        /// Opens the file with read, write and delete sharing so that a file another process still
        /// holds open can be read. Each IOException (FileNotFoundException included) or access
        /// error before the last attempt sleeps delayMs and retries, and the last attempt's
        /// exception propagates. With the defaults that is 10 attempts and at most 9 × 150 = 1350
        /// ms of blocking sleep on the calling thread.
        /// </summary>
        private static byte[] ReadFileBytesWithLockRetry(string filePath, int maxRetries = 10, int delayMs = 150)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        using (var ms = new MemoryStream())
                        {
                            fs.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                }
                catch (IOException) when (i < maxRetries - 1)
                {
                    Thread.Sleep(delayMs);
                }
                catch (UnauthorizedAccessException) when (i < maxRetries - 1)
                {
                    Thread.Sleep(delayMs);
                }
            }

            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Creates the parent folder, then creates or truncates the file, sharing it for reading
        /// and writing. Retries follow the same scheme as reading but wait with Task.Delay, so ct
        /// can end a wait early with an OperationCanceledException.
        /// </summary>
        private static async Task WriteFileBytesWithLockRetryAsync(string filePath, byte[] bytes, CancellationToken ct, int maxRetries = 10, int delayMs = 150)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        await stream.WriteAsync(bytes, ct);
                        await stream.FlushAsync(ct);
                        return;
                    }
                }
                catch (IOException) when (i < maxRetries - 1)
                {
                    await Task.Delay(delayMs, ct);
                }
                catch (UnauthorizedAccessException) when (i < maxRetries - 1)
                {
                    await Task.Delay(delayMs, ct);
                }
            }

            using (var finalStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                await finalStream.WriteAsync(bytes, ct);
                await finalStream.FlushAsync(ct);
            }
        }

        public void Dispose()
        {
            _faceDetector?.Dispose();
            _plateDetector?.Dispose();
        }
    }
}
