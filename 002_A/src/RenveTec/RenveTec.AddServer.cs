using System;
using System.Collections.Generic;
using MelbeRa;
using BrasaDex;
using A;

namespace RenveTec
{
    public sealed partial class RenveTec
    {
        // CDR STATE texts: a call whose state is idle has ended; a connected call no longer waits.
        public const string IDLE_STATE = "Idle";
        public const string CONNECTED_STATE = "Talking";

        // SCOPE texts: a call reported with the invalid scope, or with none, is filed under the
        // default scope.
        public const string INVALID_SCOPE = "Invalid";
        public const string DEFAULT_SCOPE = "Out of Scope";

        // CALL_TERMINATOR text of a call whose end was never reported.
        public const string UNKNOWN_TERMINATOR = "Unknown";

        // Name of the exclusive lock taken while a FENSATIX_SERVER row is read and rewritten.
        public const string FensatixEntitiesAccessConnection = "FENSATIX_SERVER";

        // Product name the latest-version check asks the portal about.
        public const string UpgradeProduct = "FensatixReportingService";

        // The periodic database maintenance: one Firebird statement that recomputes the
        // selectivity of every user index.
        public static readonly IEnumerable<string> DatabaseMaintenanceSql = new[] {
            "EXECUTE BLOCK AS",
            "DECLARE VARIABLE INDEX_NAME VARCHAR(63);",
            "BEGIN",
            "  FOR SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES",
            "      WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 INTO :INDEX_NAME DO",
            "    EXECUTE STATEMENT 'SET STATISTICS INDEX \"' || INDEX_NAME || '\"';",
            "END"
        };

        /// <summary>
        /// Creates the monitor of one phone server and hands its events to this call monitor. Called
        /// with Lock held. The monitor starts monitoring in its constructor; if that fails the
        /// server is left without a monitor and the failure is logged.
        /// </summary>
        void AddServer(FENSATIX_SERVER server) {
            try {
                var monitor = new FensatixLoggerServer(server, this);
                monitor.ServerDataChanged += OMServerStatusChanged;
                monitor.ActiveCallIdsChanged += AddCallQueue;
                monitor.QueueHistoryChanged += CacheCDREventReceived;
                monitor.MonitoringStarted += CheckCalls;
                monitor.MonitoringStopped += OMServerAdded;
                mFensatixServers.Add(server.FENSATIX_SERVER_ID, monitor);
            }
            catch (Exception Ex) {
                ErrorLog.LogInfo("Exception for {0}.{1} > {2}", "RenveTec", "AddServer", Ex.Message);
            }
        }
    }
}
