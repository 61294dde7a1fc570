using ElviZo.Contracts.Ipc;

namespace Norrelio.Services.Ipc;

/// <summary>The GUI's channel to the service. The host hands in the implementation.</summary>
public interface IIpcClient
{
    /// <summary>Sends a request; the response is never null.</summary>
    Task<IpcResponseEnvelope> SendAsync(IpcRequestEnvelope request, CancellationToken ct = default);

    /// <summary>Sends a payload and reads the answer's payload; default when the call did not succeed.</summary>
    async Task<TResp?> SendForPayloadAsync<TReq, TResp>(IpcCommand command, TReq payload, CancellationToken ct = default)
    {
        var response = await SendAsync(new IpcRequestEnvelope { Command = command, Payload = payload, ClientId = "Norrelio.GUI" }, ct).ConfigureAwait(false);
        return response.Code == IpcResultCode.Success ? IpcPayload.As<TResp>(response.Payload) : default;
    }
}
