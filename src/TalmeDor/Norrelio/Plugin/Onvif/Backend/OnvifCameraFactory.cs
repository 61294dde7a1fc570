using System;
using System.Reflection;
using System.Net;
using System.Threading.Tasks;
using Onvif.Core.Client;
using Onvif.Core.Client.Camera;
using Onvif.Core.Client.Media;
using ElviZo.Logging;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Globalization;
using Account = Onvif.Core.Client.Camera.Account;

namespace Norrelio.Plugin.Onvif.Backend;

public static class OnvifCameraFactory
{
    private static readonly MethodInfo _createBindingMethod;
    private static readonly Type? _soapSecurityType;

    /// <summary>
    /// A missing CreateBinding method is not detected here, because of the null-forgiving operator.
    /// A missing SoapSecurityHeaderBehavior type leaves the field null, and that case is handled
    /// when the client is built.
    /// </summary>
    static OnvifCameraFactory()
    {
        var t = typeof(global::Onvif.Core.Client.OnvifClientFactory);
        _createBindingMethod = t.GetMethod("CreateBinding", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!;
        _soapSecurityType = t.Assembly.GetType("Onvif.Core.Client.SoapSecurityHeaderBehavior");
    }

    /// <summary>
    /// Creates an ONVIF camera connection with NAT-corrected media endpoint.
    /// The Camera class internally creates MediaClient from the wrong (private) IP,
    /// so we create our own MediaClient using the user-provided camera address.
    /// </summary>
    public static async Task<Camera?> CreateCameraAsync(string address, string username, string password, IAviLogger logger)
    {
        // Normalize: strip protocol prefix and trailing slash for OnvifClientFactory
        var host = address
            .Replace("http://", "", StringComparison.OrdinalIgnoreCase)
            .Replace("https://", "", StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/');

        try
        {
            // Create the Account and Camera normally
            var account = new Account(host, username, password);
            var camera = new Camera(account);

            // Now create a NAT-corrected MediaClient and inject it
            var mediaClient = await CreateNatCorrectedMediaClientAsync(host, username, password, logger).ConfigureAwait(false);
            // A null here means the corrected client failed. The camera is still returned, using
            // its own media client.
            if (mediaClient != null)
            {
                // Use reflection to replace the private readonly _media field
                var mediaField = typeof(Camera).GetField("_media",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (mediaField != null)
                {
                    mediaField.SetValue(camera, mediaClient);
                    logger.Debug($"Successfully injected NAT-corrected MediaClient for {host}");
                }
                else
                {
                    logger.Warn("Could not find _media field on Camera. Falling back to default behavior.");
                }
            }

            return camera;
        }
        catch (Exception ex)
        {
            logger.Error(ex, $"Failed to create ONVIF camera for {host}");
            return null;
        }
    }

    /// <summary>
    /// Creates a MediaClient using XAddr from device capabilities but corrected to the user's camera IP.
    /// This solves the NAT/proxy issue where the camera returns its private LAN IP.
    /// </summary>
    private static async Task<MediaClient?> CreateNatCorrectedMediaClientAsync(string host, string username, string password, IAviLogger logger)
    {
        try
        {
            Uri userProvidedUri = new Uri("http://" + host);

            // Step 1: Create a temporary DeviceClient to query device capabilities
            logger.Debug($"Creating DeviceClient for {host}...");
            // Closed when this method ends, whether the media client was built or not.
            using var device = await OnvifClientFactory.CreateDeviceClientAsync(host, username, password).ConfigureAwait(false);

            // Step 2: Get device capabilities including Media XAddr
            logger.Debug("Fetching device capabilities...");
            var capsResponse = await device.GetCapabilitiesAsync(new global::Onvif.Core.Client.Common.CapabilityCategory[]
            {
                global::Onvif.Core.Client.Common.CapabilityCategory.Media
            }).ConfigureAwait(false);

            string? mediaXAddr = capsResponse.Capabilities?.Media?.XAddr;

            // Step 3: Rewrite the Media XAddr host to the user's reachable IP
            Uri mediaUri;
            if (!string.IsNullOrEmpty(mediaXAddr))
            {
                var originalUri = new Uri(mediaXAddr);
                var correctedUri = new UriBuilder(originalUri)
                {
                    Host = userProvidedUri.Host,
                    Port = userProvidedUri.Port
                };
                mediaUri = correctedUri.Uri;
                logger.Debug($"Rewrote media XAddr: {mediaXAddr} -> {mediaUri}");
            }
            else
            {
                // Fallback: construct standard ONVIF media service URL
                mediaUri = new Uri("http://" + host + "/onvif/media_service");
                logger.Warn($"No media XAddr in capabilities, falling back to {mediaUri}");
            }

            // Step 4: Calculate time shift between device and client
            var timeShift = await OnvifClientFactory.GetDeviceTimeShift(device).ConfigureAwait(false);

            // Step 5: Build the MediaClient with our custom endpoint
            var binding = CreateBindingWithAuth();
            var endpoint = new EndpointAddress(mediaUri);
            // MediaClient is built through reflection with non-public binding flags, so a
            // constructor that is not public can still be reached.
            var media = (MediaClient)Activator.CreateInstance(
                typeof(MediaClient),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new object[] { binding, endpoint },
                null)!;

            // Set HTTP Digest credentials
            if (media.ClientCredentials != null)
            {
                media.ClientCredentials.HttpDigest.ClientCredential = new NetworkCredential(username, password);
                media.ClientCredentials.UserName.UserName = username;
                media.ClientCredentials.UserName.Password = password;
            }

            // Attach WS-Security SOAP header behavior
            var clientCreds = media.ClientCredentials;
            // Clearing removes the default endpoint behaviors before the credentials behavior is
            // added again. The SOAP header behavior then comes after it in the list.
            media.ChannelFactory.Endpoint.EndpointBehaviors.Clear();
            if (clientCreds != null)
            {
                media.ChannelFactory.Endpoint.EndpointBehaviors.Add(clientCreds);
            }

            // Use dynamically loaded SoapSecurityHeaderBehavior
            if (_soapSecurityType != null)
            {
                // The constructor arguments must match the order of the library type's
                // constructor: username, password, then the time shift. A mismatch throws, and the
                // catch below turns that into a null MediaClient.
                var behavior = Activator.CreateInstance(_soapSecurityType, username, password, timeShift);
                if (behavior is IEndpointBehavior endpointBehavior)
                {
                    media.ChannelFactory.Endpoint.EndpointBehaviors.Add(endpointBehavior);
                }
            }
            else
            {
                logger.Warn("Could not find SoapSecurityHeaderBehavior type. WS-Security Authentication may fail.");
            }

            // Opening here makes connection failures happen inside this try block. They are logged
            // and give null, so the camera keeps its default media client.
            await media.OpenAsync().ConfigureAwait(false);

            logger.Info($"NAT-corrected MediaClient created successfully for {host} -> {mediaUri}");
            return media;
        }
        catch (Exception ex)
        {
            logger.Error(ex, $"Failed to create NAT-corrected MediaClient for {host}");
            return null;
        }
    }

    /// <summary>
    /// Creates the ONVIF SOAP/HTTP binding with Digest auth support.
    /// </summary>
    private static CustomBinding CreateBindingWithAuth()
    {
        var customBinding = new CustomBinding();
        // SOAP 1.2 is used with no WS-Addressing headers.
        customBinding.Elements.Add(new TextMessageEncodingBindingElement
        {
            MessageVersion = MessageVersion.CreateVersion(EnvelopeVersion.Soap12, AddressingVersion.None)
        });
        // Int32.MaxValue limits stop large replies, such as a long list of profiles, from failing
        // on the default message size cap.
        customBinding.Elements.Add(new HttpTransportBindingElement
        {
            AllowCookies = true,
            MaxBufferSize = int.MaxValue,
            MaxReceivedMessageSize = int.MaxValue,
            AuthenticationScheme = AuthenticationSchemes.Digest
        });
        return customBinding;
    }
}
