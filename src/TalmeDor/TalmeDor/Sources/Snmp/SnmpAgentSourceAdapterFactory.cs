/*
 * Bridges SNMP agent requests to a source adapter and provides the factory that builds that
 * adapter. Each scalar object sits at its point's OID and stores no value itself: reads and writes
 * of its data go to the adapter. The factory creates one adapter per source definition, passing
 * each the same logger.
 */
using System;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Pipeline;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Snmp;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Snmp
{
    public class NorrelioSnmpObject : ScalarObject
    {
        private readonly SnmpAgentSourceAdapter _adapter;
        private readonly SnmpPointDto _point;

        public NorrelioSnmpObject(SnmpPointDto point, SnmpAgentSourceAdapter adapter)
            : base(new ObjectIdentifier(point.Oid))
        {
            _point = point;
            _adapter = adapter;
        }

        /// <summary>
        /// Get and set call the adapter on each access, so the returned value is whatever the
        /// adapter reports at that moment.
        /// </summary>
        public override ISnmpData Data
        {
            get => _adapter.GetPointValue(_point);
            set => _adapter.SetPointValueFromSnmp(_point, value);
        }
    }

    public sealed class SnmpAgentSourceAdapterFactory : ISourceAdapterFactory
    {
        private readonly IAviLogger _log;

        public SnmpAgentSourceAdapterFactory(IAviLogger log)
        {
            _log = log;
        }

        public bool CanCreate(string sourceType)
        {
            // Ordinal comparison ignoring case, so any casing of the type string selects this
            // factory.
            return string.Equals(sourceType, "norrelio.plugin.snmpagent", StringComparison.OrdinalIgnoreCase);
        }

        public ISourceAdapter Create(SourceDto definition)
        {
            return new SnmpAgentSourceAdapter(definition, _log);
        }
    }
}
