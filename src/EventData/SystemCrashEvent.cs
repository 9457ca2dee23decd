/*
 * Represents a system crash (bugcheck) record, serialized under the SysCrashEvent key through
 * DataObject, with the typed payload in Data. Unlike the base wrapper, it overrides
 * PerformFurtherAnalysis. When a crash dump analyzer has been assigned to the static
 * CrashDumpAnalysis property, it hands that analyzer the dump path from Data and returns its
 * verdict.
 */
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Torritix.Genoa.Agent.Plugin.EventLog.EventData
{
    [JsonObject]
    public class SystemCrashEvent : EventLogDataWrapper
    {
        public const string DataPropertyName = "SysCrashEvent";

         [JsonIgnore][XmlIgnore]
        public static ICrashDumpAnalysis CrashDumpAnalysis { get; set; }

        [JsonProperty(PropertyName = DataPropertyName)]
        public override EventLogData DataObject
        {
            get => Data;
            set => Data = value as SystemCrashEventData;
        }

        /// <summary>
        /// The analyzer call returns its bool directly, so the token is checked only once, before
        /// the call. A cancellation of this same token becomes a false result rather than an
        /// exception.
        /// </summary>
        public override async Task<bool> PerformFurtherAnalysis(CancellationToken token)
        {
            if (null == CrashDumpAnalysis)
            {
                return false;
            }

            try
            {
                token.ThrowIfCancellationRequested();
                return CrashDumpAnalysis.Analyze(Data.CrashDumpLocation);
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == token)
            {
                return false;
            }
        }

        [JsonIgnore][XmlIgnore]
        public SystemCrashEventData Data { get; set; } = new SystemCrashEventData();

        [JsonObject]
        public class SystemCrashEventData : EventLogData
        {
            public uint BugcheckCode { get; set; }
            public string BugcheckParameter1Str { get; set; }
            public string BugcheckParameter2Str { get; set; }
            public string BugcheckParameter3Str { get; set; }
            public string BugcheckParameter4Str { get; set; }

            public string BugcheckInfo { get; set; }
            public string CrashDumpLocation { get; set; }
            public string BugcheckCodeString { get; set; }
        }
    }
}
