// Stand-in for the Lextm.SharpSnmpLib library (not served): the SNMP v3 security types the SNMP
// parts name. They only have to exist: this stand-in speaks v1 and v2c.
namespace Lextm.SharpSnmpLib.Security;

public interface IAuthenticationProvider;
public interface IPrivacyProvider;

public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
{
    public static readonly DefaultAuthenticationProvider Instance = new();
}

public sealed class MD5AuthenticationProvider(OctetString phrase) : IAuthenticationProvider;
public sealed class SHA1AuthenticationProvider(OctetString phrase) : IAuthenticationProvider;
public sealed class SHA256AuthenticationProvider(OctetString phrase) : IAuthenticationProvider;
public sealed class SHA384AuthenticationProvider(OctetString phrase) : IAuthenticationProvider;
public sealed class SHA512AuthenticationProvider(OctetString phrase) : IAuthenticationProvider;

public sealed class DefaultPrivacyProvider(IAuthenticationProvider auth) : IPrivacyProvider;
public sealed class DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider;
public sealed class AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider;
public sealed class AES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider;
public sealed class AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider;

public sealed class UserRegistry
{
    private readonly Dictionary<OctetString, IPrivacyProvider> _users = new();
    public void Add(OctetString userName, IPrivacyProvider privacy) => _users[userName] = privacy;
}
