// Stand-in for the Burn engine. It installs no real files: the bundle's registration is a marker file
// in a folder (default: under the user's local application data), so a later run detects it as
// installed. Like Burn, it does its work on an engine thread of its own and raises the application's
// events there.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi
{
    public class Engine : IEngine
    {
        private const int E_FAIL = unchecked((int)0x80004005);

        private readonly BootstrapperApplication _application;
        private readonly Dictionary<string, string> _variables;
        private readonly string _registrationFolder;
        private readonly string _registrationFile;
        private readonly string _logPath = Path.Combine(Path.GetTempPath(), "BootstrapperEngine.log");
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly object _logLock = new object();
        private LaunchAction _plannedAction;

        public Engine(BootstrapperApplication application, IDictionary<string, string> variables, string? registrationFolder = null)
        {
            _application = application;
            _variables = new Dictionary<string, string>(variables);
            if (!_variables.ContainsKey("WixBundleVersion"))
                _variables["WixBundleVersion"] = application.GetType().Assembly.GetName().Version.ToString();
            _registrationFolder = registrationFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Package Cache", "BundleRegistration");
            _registrationFile = Path.Combine(_registrationFolder, "bundle.registration");

            var thread = new Thread(() =>
            {
                foreach (var work in _work.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true, Name = "Burn engine" };
            thread.Start();
        }

        /// <summary>The code given to Quit, or null while the application has not quit.</summary>
        public int? ExitCode { get; private set; }

        /// <summary>
        /// Detection here only checks for the marker file and always completes with status 0; Burn
        /// detects each package and can report a failure.
        /// </summary>
        public void Detect() => _work.Add(() =>
        {
            _application.OnDetectBegin(new DetectBeginEventArgs(File.Exists(_registrationFile)));
            _application.OnDetectComplete(new DetectCompleteEventArgs(0));
        });

        /// <summary>
        /// Planning here only records the action and always succeeds with status 0; Burn plans
        /// every package and can fail.
        /// </summary>
        public void Plan(LaunchAction action) => _work.Add(() =>
        {
            _plannedAction = action;
            Log(LogLevel.Standard, $"Planned action: {action}");
            _application.OnPlanComplete(new PlanCompleteEventArgs(0));
        });

        /// <summary>
        /// The parent window handle is ignored here, and progress is reported only at 0 and 100,
        /// unlike Burn, which reports progress for each package.
        /// </summary>
        public void Apply(IntPtr hwndParent) => _work.Add(() =>
        {
            var status = 0;
            _application.OnProgress(new ProgressEventArgs(0));
            try
            {
                switch (_plannedAction)
                {
                    case LaunchAction.Install:
                    case LaunchAction.Repair:
                        Directory.CreateDirectory(_registrationFolder);
                        File.WriteAllText(_registrationFile, $"{_variables["WixBundleVersion"]} {_plannedAction} {DateTime.UtcNow:o}");
                        break;
                    case LaunchAction.Uninstall:
                        File.Delete(_registrationFile);
                        break;
                }
                _application.OnProgress(new ProgressEventArgs(100));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                status = ex.HResult < 0 ? ex.HResult : E_FAIL;
                Log(LogLevel.Error, $"Apply failed: {ex.Message}");
            }
            _application.OnApplyComplete(new ApplyCompleteEventArgs(status));
        });

        public void Quit(int exitCode)
        {
            ExitCode = exitCode;
            Log(LogLevel.Standard, $"Quit with exit code {exitCode}");
            _work.CompleteAdding();
        }

        /// <summary>
        /// Writes to a fixed file in the temp folder and silently drops IO and access errors; Burn
        /// writes to its own log.
        /// </summary>
        public void Log(LogLevel level, string message)
        {
            try
            {
                lock (_logLock)
                    File.AppendAllText(_logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level}: {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        public bool ContainsVariable(string name) => _variables.ContainsKey(name);

        public string GetVariableString(string name) => _variables.TryGetValue(name, out var value) ? value : string.Empty;
    }
}
