using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WixToolset.BootstrapperApplicationApi;

namespace FlowchartAddIn.Burn.WPF.Services
{
    /// <summary>
    /// Sends installer analytics events, one JSON POST each, with the session id and flow of the
    /// current setup session. A failed send is logged and dropped.
    /// </summary>
    public sealed class InstallerAnalyticsService : IDisposable
    {
        private static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Constants.AnalyticsTimeoutSeconds)
        };

        private readonly object _lock = new object();
        private readonly List<Task> _pending = new List<Task>();
        private string _sessionId = Guid.NewGuid().ToString("N");
        private string _flow = "install";
        private string _endpoint = Constants.AnalyticsEndpoint;
        private string _bundleVersion = string.Empty;
        private IEngine? _engine;
        private bool _disposed;

        /// <summary>On unless the command line turns analytics off.</summary>
        public static bool IsEnabled { get; set; } = true;

        public static InstallerAnalyticsService Instance { get; } = new InstallerAnalyticsService();

        /// <summary>Takes what the bundle knows: its version, the engine's log and the endpoint (null: the default).</summary>
        public void Configure(IEngine engine, string bundleVersion, string? endpoint)
        {
            lock (_lock)
            {
                _engine = engine;
                _bundleVersion = bundleVersion;
                _endpoint = endpoint ?? Constants.AnalyticsEndpoint;
            }
        }

        /// <summary>Opens a new session for the install, uninstall or repair flow.</summary>
        public void Initialize(bool isUninstall, bool isRepair)
        {
            lock (_lock)
            {
                _sessionId = Guid.NewGuid().ToString("N");
                _flow = isUninstall ? "uninstall" : isRepair ? "repair" : "install";
                _disposed = false;
            }
        }

        /// <summary>Sends the event without waiting for it; Flush waits.</summary>
        public void Track(string name, IDictionary<string, object>? properties)
        {
            var send = Send(name, properties);
            lock (_lock)
            {
                _pending.RemoveAll(task => task.IsCompleted);
                _pending.Add(send);
            }
        }

        /// <summary>Returns once the event is delivered or has failed.</summary>
        public void TrackSync(string name, IDictionary<string, object>? properties)
        {
            Send(name, properties).Wait();
        }

        public void Flush()
        {
            Task[] pending;
            lock (_lock)
            {
                pending = _pending.ToArray();
                _pending.Clear();
            }
            Task.WaitAll(pending);
        }

        /// <summary>Ends the session; nothing is sent until a new one is opened.</summary>
        public void Dispose()
        {
            lock (_lock)
                _disposed = true;
        }

        private Task Send(string name, IDictionary<string, object>? properties)
        {
            string body;
            string endpoint;
            lock (_lock)
            {
                if (!IsEnabled || _disposed)
                    return Task.CompletedTask;

                endpoint = _endpoint;
                body = JsonConvert.SerializeObject(new Dictionary<string, object?>
                {
                    ["event"] = name,
                    ["properties"] = properties ?? new Dictionary<string, object>(),
                    ["session_id"] = _sessionId,
                    ["flow"] = _flow,
                    ["version"] = _bundleVersion,
                    ["timestamp"] = DateTime.UtcNow.ToString("o"),
                });
            }
            return PostAsync(endpoint, name, body);
        }

        private async Task PostAsync(string endpoint, string name, string body)
        {
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await Client.PostAsync(endpoint, content).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                _engine?.Log(LogLevel.Verbose, $"Analytics event '{name}' was not sent: {ex.Message}");
            }
        }
    }
}
