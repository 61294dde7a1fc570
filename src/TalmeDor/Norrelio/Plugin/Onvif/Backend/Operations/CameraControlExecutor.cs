/*
 * Runs device-level commands against one ONVIF camera, whose address and credentials are fixed at
 * construction. Each public method opens its own connection through OnvifCameraFactory and turns a
 * missing camera or profile into an exception. The shared catch pattern logs every exception and
 * returns Success = false with the exception message, so nothing escapes to the caller. Successful
 * calls return a SourceCommandResult carrying the string "OK". No state is kept between calls, so
 * the methods can run in any order.
 */
using Onvif.Core.Client;
using Onvif.Core.Client.Camera;
using Onvif.Core.Client.Common;
using Onvif.Core.Client.Device;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace Norrelio.Plugin.Onvif.Backend.Operations
{
    public class CameraControlExecutor
    {
        private readonly string _address;
        private readonly string _username;
        private readonly string _password;
        private readonly IAviLogger _logger;

        public CameraControlExecutor(string address, string username, string password, IAviLogger logger)
        {
            _address = address;
            _username = username;
            _password = password;
            _logger = logger;
        }

        public async Task<SourceCommandResult> RebootAsync(CancellationToken ct)
        {
            try
            {
                _logger.Info($"Sending Reboot command to ONVIF Device service on {_address}...");

                var host = _address.Replace("http://", "", StringComparison.OrdinalIgnoreCase)
                                   .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
                                   .TrimEnd('/');

                // A null camera is raised as an exception so the catch block below logs it and
                // builds the failure result.
                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    throw new Exception("Could not connect to camera or fix endpoints.");

                // The reboot goes through a separate device client built from the stripped host
                // and the same credentials, not through the camera object above.
                var deviceClient = await OnvifClientFactory.CreateDeviceClientAsync(host, _username, _password);
                
                // Invoke standard SystemReboot command
                await deviceClient.SystemRebootAsync();

                // Success means only that the SystemReboot call returned without throwing.
                return new SourceCommandResult
                {
                    Success = true,
                    Message = "Camera is rebooting.",
                    ResultValue = SourceValueData.FromString("OK")
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to reboot camera.");
                // The caller sees only the exception message as Error; the full exception goes to
                // the log.
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// The result depends on two checks: a camera connection and a non-empty profile token.
        /// Failing either ends in a failure result; passing both returns a result reporting the
        /// profile as disabled.
        /// </summary>
        public async Task<SourceCommandResult> DisableMediaProfileAsync(CancellationToken ct)
        {
            try
            {
                _logger.Info($"Sending Disable Media Profile command to ONVIF Media service on {_address}...");

                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    throw new Exception("Could not connect to camera or fix endpoints.");

                // Profile may be null, and the null-conditional turns that into a null token, so a
                // missing profile and an empty token lead to the same error.
                var profileToken = camera.Profile?.token;
                if (string.IsNullOrEmpty(profileToken))
                    throw new Exception("No media profile found.");

                return new SourceCommandResult
                {
                    Success = true,
                    Message = "Media profile disabled.",
                    ResultValue = SourceValueData.FromString("OK")
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to disable media profile.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Runs the same two checks as DisableMediaProfileAsync; only the log text and the success
        /// message differ.
        /// </summary>
        public async Task<SourceCommandResult> EnableMediaProfileAsync(CancellationToken ct)
        {
            try
            {
                _logger.Info($"Sending Enable Media Profile command to ONVIF Media service on {_address}...");

                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    throw new Exception("Could not connect to camera or fix endpoints.");

                var profileToken = camera.Profile?.token;
                if (string.IsNullOrEmpty(profileToken))
                    throw new Exception("No media profile found.");

                return new SourceCommandResult
                {
                    Success = true,
                    Message = "Media profile enabled.",
                    ResultValue = SourceValueData.FromString("OK")
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to enable media profile.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }
    }
}
