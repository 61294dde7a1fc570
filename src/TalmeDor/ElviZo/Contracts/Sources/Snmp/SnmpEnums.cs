namespace ElviZo.Contracts.Sources.Snmp;

/// <summary>Versão do SNMP.</summary>
public enum SnmpVersion
{
    /// <summary>
    /// Members carry explicit values 1 to 3, so a stored numeric version keeps its meaning if
    /// members are reordered.
    /// </summary>
    V1 = 1,
    V2c = 2,
    V3 = 3
}

/// <summary>Protocolo de autenticação SNMPv3.</summary>
public enum SnmpAuthProtocol
{
    None,
    MD5,
    SHA1,
    SHA256,
    SHA384,
    SHA512
}

/// <summary>Protocolo de privacidade SNMPv3.</summary>
public enum SnmpPrivProtocol
{
    None,
    DES,
    AES128,
    AES192,
    AES256
}
