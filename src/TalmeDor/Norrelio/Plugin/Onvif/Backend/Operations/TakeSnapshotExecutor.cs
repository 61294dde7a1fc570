/*
 * Downloads a still image from one ONVIF camera. Each call connects through OnvifCameraFactory and
 * asks the media service for the snapshot URI of the camera's profile. It rewrites that URI's host
 * and port to the configured address, then GETs it with one HttpClient kept for the instance's
 * lifetime. ExecuteAsync returns the bytes as Base64 text, while ExecuteAndSaveAsync writes them
 * to a file and returns the path. Dispose releases the HttpClient, so it should be called once the
 * executor is no longer used.
 */
using System.Net.Http.Headers;
using Onvif.Core.Client;
using Onvif.Core.Client.Camera;
using Onvif.Core.Client.Common;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace Norrelio.Plugin.Onvif.Backend.Operations
{
    public class TakeSnapshotExecutor : IDisposable
    {
        private readonly string _address;
        private readonly string _username;
        private readonly string _password;
        private readonly IAviLogger _logger;
        /// <summary>
        /// Built once in the constructor with the credentials set on its handler, and reused by
        /// both snapshot methods until Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;

        public TakeSnapshotExecutor(string address, string username, string password, IAviLogger logger)
        {
            _address = address;
            _username = username;
            _password = password;
            _logger = logger;

            var handler = new HttpClientHandler();

            // Credentials are attached only when a username is given; otherwise requests are sent
            // without them. Setting them on the handler lets it answer authentication challenges
            // from the camera.
            if (!string.IsNullOrEmpty(username))
            {
                handler.Credentials = new System.Net.NetworkCredential(username, password);
            }

            // The 60-second timeout limits each whole request, in addition to the cancellation
            // token passed to SendAsync.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        private Uri GetRewrittenSnapshotUri(string snapshotUrl)
        {
            var host = _address.Replace("http://", "", StringComparison.OrdinalIgnoreCase)
                               .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
                               .TrimEnd('/');

            string newHost = host;
            int? newPort = null;
            // The part after the first colon is used as the port only if it parses as an integer.
            // For example, "hostA:8081/onvif" does not parse, so the reported port stays.
            if (host.Contains(':'))
            {
                var parts = host.Split(':');
                newHost = parts[0];
                if (int.TryParse(parts[1], out int port))
                    newPort = port;
            }

            // A null or malformed snapshot URI throws here and ends in the caller's catch block.
            var uriBuilder = new UriBuilder(snapshotUrl)
            {
                Host = newHost
            };

            if (newPort.HasValue)
            {
                uriBuilder.Port = newPort.Value;
            }

            return uriBuilder.Uri;
        }

        /// <summary>
        /// Connection and profile failures are returned directly without being logged, unlike
        /// errors caught in the catch block.
        /// </summary>
        public async Task<SourceCommandResult> ExecuteAsync(CancellationToken ct)
        {
            try
            {
                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    return new SourceCommandResult { Success = false, Error = "Could not connect to camera or fix endpoints." };

                var profileToken = camera.Profile?.token;
                if (string.IsNullOrEmpty(profileToken))
                    return new SourceCommandResult { Success = false, Error = "No media profile found." };

                var snapshotUriResp = await camera.Media.GetSnapshotUriAsync(profileToken);
                var snapshotUrl = snapshotUriResp.Uri;
                // Only the rewritten URI is requested, so the request goes to the configured
                // address rather than the host the camera reported.
                var rewrittenUri = GetRewrittenSnapshotUri(snapshotUrl);

                using var request = new HttpRequestMessage(HttpMethod.Get, rewrittenUri);
                var response = await _httpClient.SendAsync(request, ct);
                // A non-success status throws here, so for example a 401 from the camera becomes a
                // failed result whose message contains the status.
                response.EnsureSuccessStatusCode();

                // The whole body is held in memory, and Base64 grows it by about a third: 300,000
                // bytes become 400,000 characters.
                var imageBytes = await response.Content.ReadAsByteArrayAsync(ct);

                // Return image data inline as Base64.
                return new SourceCommandResult
                {
                    Success = true,
                    Message = $"Snapshot downloaded ({imageBytes.Length} bytes).",
                    ResultValue = SourceValueData.FromString(Convert.ToBase64String(imageBytes))
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to take snapshot via ONVIF.");
                // Errors caught here carry the "Snapshot failed: " prefix, unlike the early
                // returns above.
                return new SourceCommandResult { Success = false, Error = "Snapshot failed: " + ex.Message };
            }
        }

        /// <summary>
        /// Fetches the image the same way as ExecuteAsync, but writes it to disk and returns the
        /// file path as the result value instead of the data.
        /// </summary>
        public async Task<SourceCommandResult> ExecuteAndSaveAsync(string destinationFolder, string fileName, CancellationToken ct)
        {
            try
            {
                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    return new SourceCommandResult { Success = false, Error = "Could not connect to camera or fix endpoints." };

                var profileToken = camera.Profile?.token;
                if (string.IsNullOrEmpty(profileToken))
                    return new SourceCommandResult { Success = false, Error = "No media profile found." };

                var snapshotUriResp = await camera.Media.GetSnapshotUriAsync(profileToken);
                var snapshotUrl = snapshotUriResp.Uri;
                var rewrittenUri = GetRewrittenSnapshotUri(snapshotUrl);
                _logger.Info($"Requesting ONVIF snapshot from {rewrittenUri} (rewritten from {snapshotUrl})...");

                using var request = new HttpRequestMessage(HttpMethod.Get, rewrittenUri);
                var response = await _httpClient.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();

                var imageBytes = await response.Content.ReadAsByteArrayAsync(ct);

                // Create destination folder if it doesn't exist
                if (!Directory.Exists(destinationFolder))
                    Directory.CreateDirectory(destinationFolder);

                // A blank name becomes "snapshot_" plus a local timestamp to the millisecond, with
                // a .png extension whatever format the camera sends. An existing file with the
                // same name is overwritten.
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = $"snapshot_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png";

                var filePath = Path.Combine(destinationFolder, fileName);

                // Save to file
                await File.WriteAllBytesAsync(filePath, imageBytes, ct);
                _logger.Info($"Successfully fetched and saved snapshot to {filePath} ({imageBytes.Length} bytes).");

                return new SourceCommandResult
                {
                    Success = true,
                    Message = $"Snapshot saved to {filePath}.",
                    ResultValue = SourceValueData.FromString(filePath)
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to take and save snapshot.");
                return new SourceCommandResult { Success = false, Error = "Snapshot save failed: " + ex.Message };
            }
        }

        public void Dispose()
        {
            // Exceptions from disposal are swallowed so Dispose never throws. Any later snapshot
            // call ends in a failed result rather than an exception.
            try { _httpClient?.Dispose(); } catch { }
        }
    }
}
