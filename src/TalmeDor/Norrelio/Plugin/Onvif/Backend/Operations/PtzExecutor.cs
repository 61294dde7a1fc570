/*
 * Sends pan-tilt-zoom commands to one ONVIF camera. Each call connects afresh through
 * OnvifCameraFactory and reads the token of the camera's media profile. It then passes that token
 * to the camera's PTZ service along with a target position, a translation or a preset token.
 * Connection and profile problems are thrown inside the try block. Those errors, and any from the
 * PTZ call, therefore come back as a failed SourceCommandResult carrying the exception message.
 * Success results carry "OK".
 */
using Onvif.Core.Client;
using Onvif.Core.Client.Camera;
using Onvif.Core.Client.Common;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;

namespace Norrelio.Plugin.Onvif.Backend.Operations
{
    public class PtzExecutor
    {
        private readonly string _address;
        private readonly string _username;
        private readonly string _password;
        private readonly IAviLogger _logger;

        public PtzExecutor(string address, string username, string password, IAviLogger logger)
        {
            _address = address;
            _username = username;
            _password = password;
            _logger = logger;
        }

        /// <summary>
        /// Pan, tilt and zoom are passed on unchanged. They must already be in the camera's
        /// position space, because nothing here scales or clamps them.
        /// </summary>
        public async Task<SourceCommandResult> AbsoluteMoveAsync(float? pan, float? tilt, float? zoom, CancellationToken ct)
        {
            try
            {
                _logger.Info($"Sending PTZ Absolute Move (Pan: {pan}, Tilt: {tilt}, Zoom: {zoom}) to ONVIF camera {_address}...");
                
                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    throw new Exception("Could not connect to camera or fix endpoints.");

                // The null-conditional makes a missing profile and an empty token fail the same
                // way.
                var profileToken = camera.Profile?.token;
                if (string.IsNullOrEmpty(profileToken))
                    throw new Exception("No media profile found.");

                // An axis left empty is left out of the position, so the camera keeps it where it is.
                var ptzVector = new PTZVector
                {
                    PanTilt = pan == null && tilt == null ? null : new Vector2D { x = pan ?? 0f, y = tilt ?? 0f },
                    Zoom = zoom == null ? null : new Vector1D { x = zoom.Value }
                };

                // Example: pan 0.5 with tilt and zoom null sends PanTilt (0.5, 0) and no Zoom
                // element, so tilt goes to 0 while zoom stays where it is. Null is passed for the
                // speed argument.
                await camera.Ptz.AbsoluteMoveAsync(profileToken, ptzVector, null);

                return new SourceCommandResult
                {
                    Success = true,
                    Message = "Absolute move executed.",
                    ResultValue = SourceValueData.FromString("OK")
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to execute PTZ Absolute Move.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Unlike AbsoluteMoveAsync, both PanTilt and Zoom are always sent. A null axis becomes a
        /// zero step, which in a relative translation means no movement on that axis.
        /// </summary>
        public async Task<SourceCommandResult> RelativeMoveAsync(float? pan, float? tilt, float? zoom, CancellationToken ct)
        {
            try
            {
                _logger.Info($"Sending PTZ Relative Move (Pan: {pan}, Tilt: {tilt}, Zoom: {zoom}) to ONVIF camera {_address}...");

                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    throw new Exception("Could not connect to camera or fix endpoints.");

                var profileToken = camera.Profile?.token;
                if (string.IsNullOrEmpty(profileToken))
                    throw new Exception("No media profile found.");

                // Example: pan 0.1 with tilt and zoom null yields PanTilt (0.1, 0) and Zoom 0, a
                // small pan with tilt and zoom unchanged.
                var ptzTranslation = new PTZVector
                {
                    PanTilt = new Vector2D { x = pan ?? 0f, y = tilt ?? 0f },
                    Zoom = new Vector1D { x = zoom ?? 0f }
                };

                await camera.Ptz.RelativeMoveAsync(profileToken, ptzTranslation, null);

                return new SourceCommandResult
                {
                    Success = true,
                    Message = "Relative move executed.",
                    ResultValue = SourceValueData.FromString("OK")
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to execute PTZ Relative Move.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// presetToken is forwarded exactly as given. If the camera rejects it, the call throws and
        /// the catch block turns that into a failed result.
        /// </summary>
        public async Task<SourceCommandResult> GotoPresetAsync(string presetToken, CancellationToken ct)
        {
            try
            {
                _logger.Info($"Sending PTZ Go to Preset ({presetToken}) to ONVIF camera {_address}...");

                var camera = await OnvifCameraFactory.CreateCameraAsync(_address, _username, _password, _logger);
                if (camera == null)
                    throw new Exception("Could not connect to camera or fix endpoints.");

                var profileToken = camera.Profile?.token;
                if (string.IsNullOrEmpty(profileToken))
                    throw new Exception("No media profile found.");

                await camera.Ptz.GotoPresetAsync(profileToken, presetToken, null);

                // The preset token is repeated in the message so the result shows which preset was
                // requested.
                return new SourceCommandResult
                {
                    Success = true,
                    Message = "Camera moving to preset: " + presetToken + ".",
                    ResultValue = SourceValueData.FromString("OK")
                };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to execute PTZ Goto Preset.");
                return new SourceCommandResult { Success = false, Error = ex.Message };
            }
        }
    }
}
