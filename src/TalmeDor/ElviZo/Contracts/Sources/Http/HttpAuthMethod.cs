namespace ElviZo.Contracts.Sources.Http;

/// <summary>
/// HTTP authentication methods.
/// </summary>
public enum HttpAuthMethod
{
    /// <summary>No authentication.</summary>
    None = 0,

    /// <summary>Basic authentication (username/password).</summary>
    Basic = 1,

    /// <summary>Bearer token authentication.</summary>
    Bearer = 2,

    /// <summary>API key authentication.</summary>
    ApiKey = 3
}
