// Stand-in for the Lextm.SharpSnmpLib library (not served): the system group objects the SNMP
// agent part serves (sysDescr, sysObjectID, sysUpTime), read-only.
using System.Diagnostics;
using Lextm.SharpSnmpLib.Pipeline;

namespace Lextm.SharpSnmpLib.Objects;

public sealed class SysDescr() : ScalarObject(new ObjectIdentifier("1.3.6.1.2.1.1.1.0"))
{
    public override ISnmpData Data
    {
        get => new OctetString($"Norrelio SNMP agent on {Environment.OSVersion}");
        set => throw new AccessFailureException();
    }
}

public sealed class SysObjectId() : ScalarObject(new ObjectIdentifier("1.3.6.1.2.1.1.2.0"))
{
    public override ISnmpData Data
    {
        get => new ObjectIdentifier("1.3.6.1.4.1.9999.1");
        set => throw new AccessFailureException();
    }
}

public sealed class SysUpTime() : ScalarObject(new ObjectIdentifier("1.3.6.1.2.1.1.3.0"))
{
    private readonly Stopwatch _started = Stopwatch.StartNew();

    /// <summary>Hundredths of a second since the agent made this object.</summary>
    public override ISnmpData Data
    {
        get => new TimeTicks((uint)(_started.ElapsedMilliseconds / 10));
        set => throw new AccessFailureException();
    }
}
