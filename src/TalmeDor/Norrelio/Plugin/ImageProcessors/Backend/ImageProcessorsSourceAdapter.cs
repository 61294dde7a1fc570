/*
 * Exposes an image redaction pipeline as a source. The catalog offers three fixed redaction
 * commands, one custom pipeline command and one completion event per command. Writes and executed
 * commands both end in OnWriteAsync, which builds ImageProcessOptions from the source's settings
 * and then the request value, sets the face and plate switches for the route, runs the shared
 * pipeline and returns its output as JSON. After each run, a partial values snapshot describing
 * the result is published under the route's event id. Start begins preloading detectors in the
 * background, and stop disposes the pipeline, which the constructor creates once.
 */
using System.Text.Json;
using TalmeDor.Sources;
using TalmeDor.Sources.Abstractions;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Plugin.ImageProcessors.Backend.Engine.Pipeline;
using Norrelio.Plugin.ImageProcessors.Backend.Models;

namespace Norrelio.Plugin.ImageProcessors.Backend
{
    /// <summary>
    /// One instance wraps one source definition, and every request on it uses the single pipeline
    /// built in the constructor.
    /// </summary>
    public class ImageProcessorsSourceAdapter : SourceAdapterBase
    {
        private readonly IAviLogger _logger;
        /// <summary>
        /// Created once per adapter, shared by every write and disposed in OnStopAsync.
        /// </summary>
        private readonly DefaultImageProcessorPipeline _pipeline;

        public ImageProcessorsSourceAdapter(SourceDto definition, SourceCapabilities capabilities, IAviLogger logger)
            : base(definition, capabilities)
        {
            // Uses the no-op logger when none is passed or ForRegion gives null, so later logging
            // needs no null checks; the pipeline gets the same scoped logger.
            _logger = logger?.ForRegion("ImageProcessors") ?? NullAviLogger.Instance;
            _pipeline = new DefaultImageProcessorPipeline(_logger);
        }

        protected override async Task OnStartAsync(CancellationToken ct)
        {
            _logger.Info("Starting Image Processors plugin adapter...");

            // Read case-insensitively from the definition's settings. It is null when the
            // definition, its settings or the key is missing, and that null is passed to the
            // preload as it is.
            var customFolder = GetSettingValue(Definition?.Settings, "CustomModelFolder");
            // Preloading runs on a thread-pool task that is not awaited, so the source reports
            // Connected before the detectors finish loading. ct only keeps the task from starting
            // if it is already cancelled.
            Task.Run(() => _pipeline.PreloadDetectors(customFolder), ct);

            await SetConnectionStateAsync(SourceConnectionState.Connected, "Image Processors engine active.");
        }

        protected override async Task OnStopAsync(CancellationToken ct)
        {
            _logger.Info("Stopping Image Processors plugin adapter...");
            _pipeline.Dispose();
            await SetConnectionStateAsync(SourceConnectionState.NotConnected, "Image Processors engine stopped.");
        }

        /// <summary>
        /// Always reports success; it neither touches the pipeline nor checks whether the detectors
        /// loaded.
        /// </summary>
        protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
        {
            return Task.FromResult(new SourceTestResult
            {
                Success = true,
                Detail = "Image Processors engine initialized successfully."
            });
        }

        /// <summary>
        /// Builds the same fixed catalog on every call, so forceRefresh has no effect. The command
        /// ids are the routes OnWriteAsync accepts, and the event ids are the keys
        /// PublishProcessingCompletedEvent maps them to, so a new route needs entries in all three
        /// places.
        /// </summary>
        protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
        {
            var snapshot = BuildEmptyCatalogSnapshot();

            // Each fixed redaction command takes a required 'path' parameter. OnExecuteAsync
            // serializes it into a JSON object, and ParseOptionsFromRequest reads the 'path' key
            // as the input file.
            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = "imageprocessor:blur_plates",
                DisplayName = "Blur Car License Plates",
                Path = "Redaction/BlurPlates",
                Category = "Redaction",
                Kind = SourceItemKind.Command,
                Access = SourceItemAccess.ReadOnly,
                ValueType = SourceValueType.String,
                IsBrowsable = true,
                IsCached = false,
                Parameters = new List<SourceCommandParameterDescriptor>
                {
                    new SourceCommandParameterDescriptor
                    {
                        Name = "path",
                        DisplayName = "Image File Path",
                        ValueType = SourceValueType.String,
                        Required = true
                    }
                }
            });

            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = "imageprocessor:blur_faces",
                DisplayName = "Blur Human Faces",
                Path = "Redaction/BlurFaces",
                Category = "Redaction",
                Kind = SourceItemKind.Command,
                Access = SourceItemAccess.ReadOnly,
                ValueType = SourceValueType.String,
                IsBrowsable = true,
                IsCached = false,
                Parameters = new List<SourceCommandParameterDescriptor>
                {
                    new SourceCommandParameterDescriptor
                    {
                        Name = "path",
                        DisplayName = "Image File Path",
                        ValueType = SourceValueType.String,
                        Required = true
                    }
                }
            });

            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = "imageprocessor:anonymize_all",
                DisplayName = "Anonymize All (Faces & Plates)",
                Path = "Redaction/AnonymizeAll",
                Category = "Redaction",
                Kind = SourceItemKind.Command,
                Access = SourceItemAccess.ReadOnly,
                ValueType = SourceValueType.String,
                IsBrowsable = true,
                IsCached = false,
                Parameters = new List<SourceCommandParameterDescriptor>
                {
                    new SourceCommandParameterDescriptor
                    {
                        Name = "path",
                        DisplayName = "Image File Path",
                        ValueType = SourceValueType.String,
                        Required = true
                    }
                }
            });

            // Declares no parameters and a JSON value type. The caller sends an options-shaped
            // JSON object, and this route keeps ProcessFaces and ProcessLicensePlates as that
            // payload or the defaults leave them.
            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = "imageprocessor:process_custom",
                DisplayName = "Custom Image Processing Pipeline",
                Path = "Pipeline/ProcessCustom",
                Category = "Pipeline",
                Kind = SourceItemKind.Command,
                Access = SourceItemAccess.ReadOnly,
                ValueType = SourceValueType.Json,
                IsBrowsable = true,
                IsCached = false
            });

            // graph.fields lists field names and types, written as name:type pairs separated by
            // ';'. Each name listed is published by PublishProcessingCompletedEvent both under
            // 'notif:EVENT:{event id}:{name}' and as a bare item id.
            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = "event:blur_plates",
                DisplayName = "Car License Plate Blur Completed",
                Path = "Events",
                Category = "Redaction Events",
                Kind = SourceItemKind.Event,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["event.family"] = "EVENT",
                    ["graph.fields"] = "Success:Bool;Detected:Bool;TotalDetected:Int;TotalPlatesDetected:Int;InputFilePath:String;OutputFilePath:String;ExecutionTimeMs:Int;ErrorMessage:String"
                }
            });

            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = "event:blur_faces",
                DisplayName = "Human Face Blur Completed",
                Path = "Events",
                Category = "Redaction Events",
                Kind = SourceItemKind.Event,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["event.family"] = "EVENT",
                    ["graph.fields"] = "Success:Bool;Detected:Bool;TotalDetected:Int;TotalFacesDetected:Int;InputFilePath:String;OutputFilePath:String;ExecutionTimeMs:Int;ErrorMessage:String"
                }
            });

            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = "event:anonymize_all",
                DisplayName = "Anonymize All Completed",
                Path = "Events",
                Category = "Redaction Events",
                Kind = SourceItemKind.Event,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["event.family"] = "EVENT",
                    ["graph.fields"] = "Success:Bool;Detected:Bool;TotalDetected:Int;TotalFacesDetected:Int;TotalPlatesDetected:Int;InputFilePath:String;OutputFilePath:String;ExecutionTimeMs:Int;ErrorMessage:String"
                }
            });

            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = "event:process_custom",
                DisplayName = "Custom Processing Completed",
                Path = "Events",
                Category = "Pipeline Events",
                Kind = SourceItemKind.Event,
                Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["event.family"] = "EVENT",
                    ["graph.fields"] = "Success:Bool;Detected:Bool;TotalDetected:Int;TotalFacesDetected:Int;TotalPlatesDetected:Int;InputFilePath:String;OutputFilePath:String;ExecutionTimeMs:Int;ErrorMessage:String"
                }
            });

            return Task.FromResult(snapshot);
        }

        /// <summary>
        /// Shared path for writes and executed commands. Route ids match case-insensitively, and a
        /// null or unknown id returns a failure before the pipeline runs. Any exception from option
        /// parsing, the pipeline or event publishing is logged and returned as a failed result
        /// instead of being thrown.
        /// </summary>
        protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
        {
            try
            {
                // Options are parsed before the route is checked, so settings and payload values
                // are already in place and the switch below only overrides the two detection
                // switches.
                var options = ParseOptionsFromRequest(request);

                // Map specific catalog routes
                switch (request.ItemId?.ToLowerInvariant())
                {
                    // The fixed routes overwrite ProcessFaces and ProcessLicensePlates, so payload
                    // values for those two options are ignored on these routes.
                    case "imageprocessor:blur_plates":
                        options.ProcessFaces = false;
                        options.ProcessLicensePlates = true;
                        break;
                    case "imageprocessor:blur_faces":
                        options.ProcessFaces = true;
                        options.ProcessLicensePlates = false;
                        break;
                    case "imageprocessor:anonymize_all":
                        options.ProcessFaces = true;
                        options.ProcessLicensePlates = true;
                        break;
                    case "imageprocessor:process_custom":
                        // Respects parameters in options
                        break;
                    default:
                        return new SourceWriteResult
                        {
                            Success = false,
                            Error = $"Unknown catalog route: {request.ItemId}"
                        };
                }

                var output = await _pipeline.ExecuteAsync(options, ct);

                // The whole output object is serialized with default serializer options and
                // becomes the read-back JSON value.
                var jsonResult = JsonSerializer.Serialize(output);

                // The event is published before the result returns, including for unsuccessful
                // outputs, where the Success field then carries false.
                PublishProcessingCompletedEvent(request.ItemId, options, output);

                // Success and ErrorMessage come straight from the pipeline output, so a failure
                // the pipeline reports in its output reaches the caller without an exception.
                return new SourceWriteResult
                {
                    Success = output.Success,
                    Error = output.ErrorMessage,
                    ReadBackValue = new SourceItemValue
                    {
                        ItemId = request.ItemId ?? "imageprocessor:output",
                        Timestamp = DateTimeOffset.UtcNow,
                        Value = new SourceValueData
                        {
                            ValueType = SourceValueType.Json,
                            StringValue = jsonResult
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                // Only the message reaches the caller; the full exception goes to the log.
                _logger.Error(ex, "Failed to process image operation for route " + request.ItemId);
                return new SourceWriteResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }

        /// <summary>
        /// Rebuilds the call as a write: the parameters become one JSON object keyed by parameter
        /// name, which ParseOptionsFromRequest reads like any JSON payload. For example, a 'path'
        /// parameter of 'a.jpg' becomes {"path":"a.jpg"}, which gives FilePath and OutputFilePath
        /// both 'a.jpg'.
        /// </summary>
        protected override async Task<SourceCommandResult> OnExecuteAsync(SourceCommandRequest request, CancellationToken ct)
        {
            // Treat generic execute calls as writes routed to the requested command item ID
            var writeReq = new SourceWriteRequest
            {
                ItemId = request.ItemId,
                Value = request.Parameters != null ? new SourceValueData
                {
                    ValueType = SourceValueType.Json,
                    StringValue = JsonSerializer.Serialize(request.Parameters.ToDictionary(p => p.Key, p => p.Value?.ToObject()))
                } : null
            };

            // With no parameters, the write carries no value, so the options come only from the
            // source settings and no file path is set.
            var writeRes = await OnWriteAsync(writeReq, ct);

            // The write's read-back JSON becomes the command result; it is null when the write
            // returned early for an unknown route or caught an exception, because those results
            // carry no read-back value.
            return new SourceCommandResult
            {
                Success = writeRes.Success,
                Error = writeRes.Error,
                ResultValue = writeRes.ReadBackValue?.Value
            };
        }

        /// <summary>
        /// Maps the route to its catalog event id and publishes each result field three ways: as
        /// meta items naming the event and its family, as items under 'notif:EVENT:{event
        /// id}:{field}', and as items under the bare field names. The event id item and the
        /// 'notif:EVENT:{event id}' item carry the Detected flag.
        /// </summary>
        private void PublishProcessingCompletedEvent(string? itemId, ImageProcessOptions options, ProcessingOutput output)
        {
            var eventKey = itemId?.ToLowerInvariant() switch
            {
                "imageprocessor:blur_plates" => "event:blur_plates",
                "imageprocessor:blur_faces" => "event:blur_faces",
                "imageprocessor:anonymize_all" => "event:anonymize_all",
                "imageprocessor:process_custom" => "event:process_custom",
                _ => ""
            };

            // An empty key means no catalog event matches the route, and nothing is published.
            if (string.IsNullOrEmpty(eventKey)) return;

            // Counts are summed across both detectors whatever switches the route set. For
            // example, 2 plates and 1 face give TotalDetected 3 and Detected true, while 0 and 0
            // give false.
            var detected = output.TotalPlatesDetected + output.TotalFacesDetected > 0;
            var totalDetected = output.TotalPlatesDetected + output.TotalFacesDetected;
            var timestamp = DateTimeOffset.UtcNow;

            // FullSnapshot false marks this as an update of only the listed items, all stamped
            // with one timestamp. OutputFilePath falls back to the input path and then to an empty
            // string, and other null strings are sent as empty strings.
            var snapshot = new SourceValuesSnapshot
            {
                SourceId = SourceId,
                Timestamp = timestamp,
                FullSnapshot = false,
                Values = new List<SourceItemValue>
                {
                    new SourceItemValue
                    {
                        // The two meta items carry the event id and the 'EVENT' family that the
                        // catalog entry also declares in its metadata.
                        ItemId = "notif:_meta:subscriptionType",
                        Timestamp = timestamp,
                        Value = SourceValueData.FromString(eventKey)
                    },
                    new SourceItemValue
                    {
                        ItemId = "notif:_meta:family",
                        Timestamp = timestamp,
                        Value = SourceValueData.FromString("EVENT")
                    },

                    new SourceItemValue
                    {
                        ItemId = eventKey,
                        Timestamp = timestamp,
                        Value = SourceValueData.FromBool(detected)
                    },
                    new SourceItemValue
                    {
                        ItemId = $"notif:EVENT:{eventKey}",
                        Timestamp = timestamp,
                        Value = SourceValueData.FromBool(detected)
                    },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:Success", Timestamp = timestamp, Value = SourceValueData.FromBool(output.Success) },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:Detected", Timestamp = timestamp, Value = SourceValueData.FromBool(detected) },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:TotalDetected", Timestamp = timestamp, Value = SourceValueData.FromInt32(totalDetected) },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:TotalFacesDetected", Timestamp = timestamp, Value = SourceValueData.FromInt32(output.TotalFacesDetected) },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:TotalPlatesDetected", Timestamp = timestamp, Value = SourceValueData.FromInt32(output.TotalPlatesDetected) },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:InputFilePath", Timestamp = timestamp, Value = SourceValueData.FromString(options.FilePath ?? "") },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:OutputFilePath", Timestamp = timestamp, Value = SourceValueData.FromString(output.OutputFilePath ?? options.FilePath ?? "") },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:ExecutionTimeMs", Timestamp = timestamp, Value = SourceValueData.FromInt64(output.ExecutionTimeMs) },
                    new SourceItemValue { ItemId = $"notif:EVENT:{eventKey}:ErrorMessage", Timestamp = timestamp, Value = SourceValueData.FromString(output.ErrorMessage ?? "") },

                    new SourceItemValue { ItemId = "Success", Timestamp = timestamp, Value = SourceValueData.FromBool(output.Success) },
                    new SourceItemValue { ItemId = "Detected", Timestamp = timestamp, Value = SourceValueData.FromBool(detected) },
                    new SourceItemValue { ItemId = "TotalDetected", Timestamp = timestamp, Value = SourceValueData.FromInt32(totalDetected) },
                    new SourceItemValue { ItemId = "TotalFacesDetected", Timestamp = timestamp, Value = SourceValueData.FromInt32(output.TotalFacesDetected) },
                    new SourceItemValue { ItemId = "TotalPlatesDetected", Timestamp = timestamp, Value = SourceValueData.FromInt32(output.TotalPlatesDetected) },
                    new SourceItemValue { ItemId = "InputFilePath", Timestamp = timestamp, Value = SourceValueData.FromString(options.FilePath ?? "") },
                    new SourceItemValue { ItemId = "OutputFilePath", Timestamp = timestamp, Value = SourceValueData.FromString(output.OutputFilePath ?? options.FilePath ?? "") },
                    new SourceItemValue { ItemId = "ExecutionTimeMs", Timestamp = timestamp, Value = SourceValueData.FromInt64(output.ExecutionTimeMs) },
                    new SourceItemValue { ItemId = "ErrorMessage", Timestamp = timestamp, Value = SourceValueData.FromString(output.ErrorMessage ?? "") }
                }
            };

            _logger.Info($"[ImageProcessors] Publishing event telemetry snapshot for '{eventKey}': Success={output.Success}, Detected={detected}, Plates={output.TotalPlatesDetected}, Faces={output.TotalFacesDetected}");
            PublishValuesSnapshotAsync(snapshot);
        }

        /// <summary>
        /// Builds options in layers: the ImageProcessOptions defaults, then the source settings,
        /// then the request value. A value holding a JSON object is read for paths and option
        /// overrides, while any other non-blank value, or an object that fails to parse or bind, is
        /// taken whole as a file path. When the output path is empty, it is set to the input path,
        /// so images are overwritten in place.
        /// </summary>
        private ImageProcessOptions ParseOptionsFromRequest(SourceWriteRequest request)
        {
            var options = new ImageProcessOptions();

            // 1. Apply default configurable settings from SourceDto
            if (Definition.Settings != null)
            {
                // Each setting is applied only when present and parsable; a malformed value is
                // skipped silently, and the option keeps its default.
                var settings = Definition.Settings;

                // Enum names match case-insensitively, and Enum.TryParse also accepts numeric
                // strings.
                if (GetSettingValue(settings, "RedactionStyle") is string styleStr && Enum.TryParse<RedactionStyle>(styleStr, true, out var style))
                {
                    options.RedactionStyle = style;
                }

                // int.TryParse uses the current culture here, unlike the float settings, which use
                // the invariant culture.
                if (GetSettingValue(settings, "BlurRadius") is string blurStr && int.TryParse(blurStr, out var blur))
                {
                    options.BlurRadius = blur;
                }

                if (GetSettingValue(settings, "PixelSize") is string pixelStr && int.TryParse(pixelStr, out var pixel))
                {
                    options.PixelSize = pixel;
                }

                // Float settings parse with the invariant culture, so '0.5' reads the same on
                // every machine. NumberStyles.Any also allows thousands separators, exponents and
                // currency symbols.
                if (GetSettingValue(settings, "ConfidenceThreshold") is string confStr && float.TryParse(confStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var conf))
                {
                    options.ConfidenceThreshold = conf;
                }

                if (GetSettingValue(settings, "IoUThreshold") is string iouStr && float.TryParse(iouStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var iou))
                {
                    options.IoUThreshold = iou;
                }

                // bool.TryParse accepts only 'true' or 'false', in any case and with surrounding
                // whitespace, so values such as '1' or 'yes' are skipped.
                if (GetSettingValue(settings, "MultiScaleInference") is string multiScaleStr && bool.TryParse(multiScaleStr, out var multiScale))
                {
                    options.MultiScaleInference = multiScale;
                }

                if (GetSettingValue(settings, "PaddingPercent") is string padStr && float.TryParse(padStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pad))
                {
                    options.PaddingPercent = pad;
                }

                if (GetSettingValue(settings, "MinBoxAreaPercent") is string minAreaStr && float.TryParse(minAreaStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var minArea))
                {
                    options.MinBoxAreaPercent = minArea;
                }

                if (GetSettingValue(settings, "MaxBoxAreaPercent") is string maxAreaStr && float.TryParse(maxAreaStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var maxArea))
                {
                    options.MaxBoxAreaPercent = maxArea;
                }

                if (GetSettingValue(settings, "MinAspectRatio") is string minAspectStr && float.TryParse(minAspectStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var minAspect))
                {
                    options.MinAspectRatio = minAspect;
                }

                if (GetSettingValue(settings, "MaxAspectRatio") is string maxAspectStr && float.TryParse(maxAspectStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var maxAspect))
                {
                    options.MaxAspectRatio = maxAspect;
                }

                if (GetSettingValue(settings, "UseZeroToOneNormalization") is string normStr && bool.TryParse(normStr, out var norm))
                {
                    options.UseZeroToOneNormalization = norm;
                }

                if (GetSettingValue(settings, "SwapBgr") is string bgrStr && bool.TryParse(bgrStr, out var bgr))
                {
                    options.SwapBgr = bgr;
                }

                if (GetSettingValue(settings, "EnableLetterboxing") is string lettStr && bool.TryParse(lettStr, out var lett))
                {
                    options.EnableLetterboxing = lett;
                }

                // Taken as it is, with no trimming or existence check.
                if (GetSettingValue(settings, "CustomModelFolder") is string customFolderStr)
                {
                    options.CustomModelFolder = customFolderStr;
                }
            }

            // 2. Parse request value
            if (request.Value == null || string.IsNullOrWhiteSpace(request.Value.StringValue ?? request.Value.JsonValue))
            {
                return options;
            }

            // Trimmed so that whitespace around a JSON object or path affects neither the brace
            // check nor the resulting path.
            var jsonStr = (request.Value.StringValue ?? request.Value.JsonValue ?? "").Trim();

            // Check if it's a JSON command payload matching Norrelio command format
            if (jsonStr.StartsWith("{") && jsonStr.EndsWith("}"))
            {
                try
                {
                    // A parse failure here, or any later exception in this block, lands in the
                    // catch, and the whole trimmed text then becomes the file path.
                    using var doc = JsonDocument.Parse(jsonStr);
                    var root = doc.RootElement;

                    // Keys are checked in this order, by case-sensitive name, and the first one
                    // present wins. A value that is neither a string nor null makes GetString
                    // throw, which lands in the catch.
                    if (root.TryGetProperty("path", out var pathVal) || root.TryGetProperty("filePath", out pathVal) || root.TryGetProperty("FilePath", out pathVal))
                    {
                        options.FilePath = pathVal.GetString();
                    }

                    if (root.TryGetProperty("outputFilePath", out var outputVal) || root.TryGetProperty("OutputFilePath", out outputVal))
                    {
                        options.OutputFilePath = outputVal.GetString();
                    }

                    // Deserialize parameters directly to options overriding settings defaults
                    var deserialized = JsonSerializer.Deserialize<ImageProcessOptions>(jsonStr, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // The case-insensitive deserialize reads the same text a second time. It
                    // throws when a named option has the wrong JSON type, and the catch then
                    // applies.
                    if (deserialized != null)
                    {
                        // A non-blank FilePath in the payload replaces the one from the key
                        // lookup. For example, {"path":"a.jpg","filePath":"b.jpg"} first takes
                        // 'a.jpg' from 'path', then the deserialized FilePath 'b.jpg' replaces it.
                        if (!string.IsNullOrWhiteSpace(deserialized.FilePath)) options.FilePath = deserialized.FilePath;
                        if (deserialized.ImageBytes != null && deserialized.ImageBytes.Length > 0) options.ImageBytes = deserialized.ImageBytes;
                        if (!string.IsNullOrWhiteSpace(deserialized.Base64Image)) options.Base64Image = deserialized.Base64Image;
                        if (!string.IsNullOrWhiteSpace(deserialized.OutputFilePath)) options.OutputFilePath = deserialized.OutputFilePath;
                        // The other options the payload names override the source's defaults for this call.
                        foreach (var property in root.EnumerateObject())
                        {
                            // Only options named in the payload are copied, matched
                            // case-insensitively to public instance properties, so options the
                            // payload omits keep their settings values. Keys with no matching
                            // property, such as 'path' when no property has that name, are
                            // ignored.
                            var option = typeof(ImageProcessOptions).GetProperty(property.Name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                            // The four path and image fields are skipped because they were merged
                            // above only when non-empty. Copying them here would let a null in the
                            // payload clear a value taken from the 'path' key.
                            if (option != null && option.Name is not (nameof(ImageProcessOptions.FilePath) or nameof(ImageProcessOptions.ImageBytes) or nameof(ImageProcessOptions.Base64Image) or nameof(ImageProcessOptions.OutputFilePath)))
                                option.SetValue(options, option.GetValue(deserialized));
                        }
                    }

                    // If OutputFilePath not explicitly configured, map it to FilePath so saves back in place
                    if (!string.IsNullOrWhiteSpace(options.FilePath) && string.IsNullOrWhiteSpace(options.OutputFilePath))
                    {
                        options.OutputFilePath = options.FilePath;
                    }

                    return options;
                }
                catch
                {
                    // Fall through to plain string parsing
                }
            }

            // Plain value payload treated as simple file path
            options.FilePath = jsonStr;
            // A JSON payload that set OutputFilePath before its parse failed keeps that output
            // path; otherwise an empty output path becomes the input path.
            if (string.IsNullOrWhiteSpace(options.OutputFilePath))
            {
                options.OutputFilePath = jsonStr; // Overwrite in place
            }

            return options;
        }

        /// <summary>
        /// Linear case-insensitive scan, so 'blurradius' finds a 'BlurRadius' key. It returns the
        /// first match in enumeration order, and null for a null dictionary or a missing key.
        /// </summary>
        private static string? GetSettingValue(IReadOnlyDictionary<string, string>? dict, string key)
        {
            if (dict == null) return null;
            foreach (var kvp in dict)
            {
                if (string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase)) return kvp.Value;
            }
            return null;
        }
    }
}
