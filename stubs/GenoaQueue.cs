// Stand-in for the agent's telemetry upload queue and its REST provider. The queue keeps records in
// memory, uploads them in batches on its own thread through the plug-in's callbacks, and saves
// them to the agent's data folder; the provider posts to the REST manager's service URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.GenoaQueue
{
    public class GenoaRecord : IDisposable
    {
        public Guid Guid { get; set; }
        public DateTime CreatedTimeStamp { get; set; }
        public object Payload { get; set; }

        public void Dispose()
        {
            Payload = null;
        }
    }

    public class GenoaAggregatedPayload
    {
        public List<GenoaRecord> AggregatedRecords { get; } = new List<GenoaRecord>();
        public List<GenoaRecord> BadRecords { get; } = new List<GenoaRecord>();
        public ICollection<object> Payload { get; set; }

        public string GenerateDescription(string prefix) =>
            $"{prefix} {AggregatedRecords.Count} records, {BadRecords.Count} bad records, {Payload?.Count ?? 0} messages";
    }

    public class GenoaQueueSettings
    {
        public string Api { get; set; }
        public int HighWatermark { get; set; }
        public int LowWatermark { get; set; }
        public int MemoryThresholdInBytes { get; set; }
        public int UploadIntervalSeconds { get; set; }
    }

    public delegate bool TrimDataCallback(List<GenoaRecord> rawDataList, GenoaQueueSettings queueSize);

    public delegate GenoaAggregatedPayload GeneratePayloadCallback(List<GenoaRecord> rawDataList, int memoryThresholdInBytes);

    public delegate bool HandlePayloadCallback(string api, GenoaAggregatedPayload aggregatedPayload);

    public class GenoaQueue
    {
        private static readonly JsonSerializerSettings FileSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
        private readonly object _sync = new object();
        private readonly List<GenoaRecord> _records = new List<GenoaRecord>();
        private readonly AutoResetEvent _wakeUp = new AutoResetEvent(false);
        private readonly ILog _log;
        private readonly string _description;
        private readonly string _filePath;
        private Thread _thread;
        private volatile bool _stopping;

        public GenoaQueue(IAgent agent, ILog log, string queueDescription)
        {
            _log = log;
            _description = queueDescription;
            Directory.CreateDirectory(agent.DataPath);
            _filePath = Path.Combine(agent.DataPath, queueDescription + ".json");
            LoadDataAndDeleteFromDisk();
        }

        public void Enqueue(GenoaRecord record, bool uploadNow)
        {
            lock (_sync)
            {
                _records.Add(record);
            }

            if (uploadNow)
            {
                _wakeUp.Set();
            }
        }

        /// <summary>
        /// Runs the upload thread: every UploadIntervalSeconds, or when woken, one batch is built
        /// and handed on.
        /// </summary>
        public void StartThread(GenoaQueueSettings settings, TrimDataCallback trim, GeneratePayloadCallback generate, HandlePayloadCallback handle)
        {
            StopThread(false);
            _stopping = false;
            _thread = new Thread(() =>
            {
                while (true)
                {
                    _wakeUp.WaitOne(TimeSpan.FromSeconds(settings.UploadIntervalSeconds));
                    if (_stopping)
                    {
                        break;
                    }

                    try
                    {
                        UploadBatch(settings, trim, generate, handle);
                    }
                    catch (Exception ex)
                    {
                        _log?.Error($"{_description}: upload failed, records kept: {ex.Message}");
                    }
                }
            }) { IsBackground = true, Name = _description };
            _thread.Start();
        }

        /// <summary>
        /// Stops the upload thread; a final stop also saves what is left to disk.
        /// </summary>
        public void StopThread(bool final)
        {
            if (_thread != null)
            {
                _stopping = true;
                _wakeUp.Set();
                _thread.Join();
                _thread = null;
            }

            if (final)
            {
                SaveDataToDisk();
            }
        }

        /// <summary>
        /// Moves the records (with any saved before) to the queue's file in the data folder.
        /// </summary>
        public void SaveDataToDisk()
        {
            lock (_sync)
            {
                List<GenoaRecord> records = ReadFile().Concat(_records).ToList();
                if (records.Count > 0)
                {
                    File.WriteAllText(_filePath, JsonConvert.SerializeObject(records, FileSettings));
                }

                _records.Clear();
            }
        }

        public void LoadDataAndDeleteFromDisk()
        {
            lock (_sync)
            {
                _records.AddRange(ReadFile());
                File.Delete(_filePath);
            }
        }

        private List<GenoaRecord> ReadFile()
        {
            try
            {
                return File.Exists(_filePath)
                    ? JsonConvert.DeserializeObject<List<GenoaRecord>>(File.ReadAllText(_filePath), FileSettings) ?? new List<GenoaRecord>()
                    : new List<GenoaRecord>();
            }
            catch (JsonException ex)
            {
                _log?.Error($"{_description}: saved records could not be read: {ex.Message}");
                return new List<GenoaRecord>();
            }
        }

        private void UploadBatch(GenoaQueueSettings settings, TrimDataCallback trim, GeneratePayloadCallback generate, HandlePayloadCallback handle)
        {
            List<GenoaRecord> records;
            lock (_sync)
            {
                if (_records.Count > settings.HighWatermark)
                {
                    trim(_records, settings);
                }

                records = _records.ToList();
            }

            if (records.Count == 0)
            {
                return;
            }

            GenoaAggregatedPayload batch = generate(records, settings.MemoryThresholdInBytes);
            Remove(batch.BadRecords);
            if (batch.AggregatedRecords.Count > 0 && handle(settings.Api, batch))
            {
                Remove(batch.AggregatedRecords);
            }
        }

        private void Remove(List<GenoaRecord> records)
        {
            lock (_sync)
            {
                foreach (GenoaRecord record in records)
                {
                    _records.Remove(record);
                    record.Dispose();
                }
            }
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.GenoaRestProvider
{
    public interface IGenoaRestProvider
    {
        IRestResponse ExecuteRequest(string api, IDictionary<string, string> parameters, Method method, IDictionary<string, string> headers, ref string body);
    }

    public class GenoaRestProvider : IGenoaRestProvider
    {
        private readonly IAgent _agent;
        private readonly ILog _log;

        public GenoaRestProvider(IAgent agent, ILog log)
        {
            _agent = agent;
            _log = log;
        }

        /// <summary>
        /// Sends the request to the REST manager's service URL; null when there is no REST manager.
        /// </summary>
        public IRestResponse ExecuteRequest(string api, IDictionary<string, string> parameters, Method method, IDictionary<string, string> headers, ref string body)
        {
            var restManager = (IRestManager)_agent.FindPluginByType(typeof(IRestManager));
            if (restManager == null)
            {
                _log?.Error("No REST manager to send the request to");
                return null;
            }

            var request = new RestRequest(api, method);
            foreach (KeyValuePair<string, string> parameter in parameters ?? new Dictionary<string, string>())
            {
                request.AddParameter(parameter.Key, parameter.Value);
            }

            foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
            {
                request.AddHeader(header.Key, header.Value);
            }

            if (body != null)
            {
                request.AddParameter("application/json", body, ParameterType.RequestBody);
            }

            IRestResponse response = new RestClient(restManager.ServiceUrl).Execute(request);
            _log?.Debug($"{method} {api}: {(int)response.StatusCode} {response.ErrorMessage}");
            return response;
        }
    }
}
