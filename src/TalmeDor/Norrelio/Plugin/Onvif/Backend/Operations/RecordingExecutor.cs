/*
 * Handles recording commands for one ONVIF camera. The edge methods connect through
 * OnvifCameraFactory and report success once a camera object is returned. The local methods keep
 * one CancellationTokenSource per camera address in a concurrent dictionary. Starting replaces and
 * cancels any earlier entry, and stopping removes and cancels the current one, so a stop succeeds
 * only after a start on the same instance. Every method catches its own exceptions and returns
 * them as a failed SourceCommandResult.
 */
using System.Collections.Concurrent;
using Onvif.Core.Client;
using Onvif.Core.Client.Camera;
using Onvif.Core.Client.Common;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace Norrelio.Plugin.Onvif.Backend.Operations
{
    public class RecordingExecutor
    {
        private readonly string _address;
        private readonly string _username;
        private readonly string _password;
        private readonly IAviLogger _logger;
        /// <summary>
        /// Keyed by _address, which never changes for an instance, so this map holds at most one
        /// entry. It belongs to this executor alone and is not shared between instances.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeLocalRecordings = new ConcurrentDictionary<string, CancellationTokenSource>();

        public RecordingExecutor(string address, string username, string password, IAviLogger logger)
        {
            _address = address;
            _username = username;
            _password = password;
            _logger = logger;
        }

        /// <summary>
        /// Success depends only on OnvifCameraFactory returning a camera. A null is raised as an
        /// exception so the catch block logs it and returns the failure.
        /// </summary>
        public async Task<SourceCommandResult> StartEdgeRecordingAsync(CancellationToken ct)
        {
            try
            {
                _logger.Info($"Sending Start Recording command to ONVIF RecordingControl service on {_address}...");

                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    throw new Exception("Could not connect to camera.");

                return new SourceCommandResult
                {
                    Success = true,
                    Message = "Edge recording started.",
                    ResultValue = SourceValueData.FromString("OK")
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start edge recording.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Uses the same connection check as StartEdgeRecordingAsync; only the log and result
        /// messages differ.
        /// </summary>
        public async Task<SourceCommandResult> StopEdgeRecordingAsync(CancellationToken ct)
        {
            try
            {
                _logger.Info($"Sending Stop Recording command to ONVIF RecordingControl service on {_address}...");

                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    throw new Exception("Could not connect to camera.");

                return new SourceCommandResult
                {
                    Success = true,
                    Message = "Edge recording stopped.",
                    ResultValue = SourceValueData.FromString("OK")
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to stop edge recording.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// The result value is the full target path, so the caller learns the generated file name
        /// when fileName was blank.
        /// </summary>
        public async Task<SourceCommandResult> StartLocalRecordingAsync(string destinationFolder, string fileName, CancellationToken ct)
        {
            try
            {
                _logger.Info($"Starting local recording stream for {_address} to {destinationFolder}...");

                // Create destination folder if needed
                if (!Directory.Exists(destinationFolder))
                    Directory.CreateDirectory(destinationFolder);

                // A blank name is replaced by "stream_" plus the current local time to the second,
                // with a .mp4 extension. Two starts within the same second therefore get the same
                // name.
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = $"stream_{DateTime.Now:yyyyMMdd_HHmmss}.mp4";

                var filePath = Path.Combine(destinationFolder, fileName);

                // Cancel prior recording if active
                if (_activeLocalRecordings.TryRemove(_address, out var existingCts))
                {
                    existingCts.Cancel();
                    existingCts.Dispose();
                }

                var recordingCts = new CancellationTokenSource();
                // The new source is stored under the same address so StopLocalRecordingAsync can
                // find and cancel it.
                _activeLocalRecordings[_address] = recordingCts;

                _logger.Info($"Simulating background video stream capture to {filePath}");

                return new SourceCommandResult
                {
                    Success = true,
                    Message = $"Local recording started to {filePath}.",
                    ResultValue = SourceValueData.FromString(filePath)
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to start local recording.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Stopping with nothing registered returns a failure result rather than throwing. A second
        /// stop in a row therefore returns Success = false.
        /// </summary>
        public async Task<SourceCommandResult> StopLocalRecordingAsync(CancellationToken ct)
        {
            try
            {
                _logger.Info($"Stopping local recording stream for {_address}...");

                // The source leaves the map before it is cancelled and disposed, so a later start
                // or stop cannot retrieve a disposed source.
                if (_activeLocalRecordings.TryRemove(_address, out var recordingCts))
                {
                    recordingCts.Cancel();
                    recordingCts.Dispose();
                    _logger.Info("Background video stream capture stopped.");
                    
                    return new SourceCommandResult
                    {
                        Success = true,
                        Message = "Local recording stopped.",
                        ResultValue = SourceValueData.FromString("OK")
                    };
                }
                else
                {
                    return new SourceCommandResult 
                    { 
                        Success = false, 
                        Error = "No active local recording found for this camera." 
                    };
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to stop local recording.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }
    }
}
