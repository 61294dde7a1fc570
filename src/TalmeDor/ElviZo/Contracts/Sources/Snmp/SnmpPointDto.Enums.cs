/*
 * Enumerations for an SNMP point's protocol version, plus its authentication and privacy protocol
 * choices.
 */
namespace ElviZo.Contracts.Sources.Snmp
{
    public enum SnmpVersion
    {
        V1 = 1,
        V2c = 2,
        V3 = 3
    }

    public enum SnmpPrivProtocol
    {
        None,
        DES,
        AES128,
        AES192,
        AES256
    }

    public enum SnmpAuthProtocol
    {
        None,
        MD5,
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
