/*
 * Hosts the WiX Burn bootstrapper application. At creation it keeps the engine command, and from
 * the display mode it decides whether to run with or without a window before starting engine
 * detection. In silent mode the thread blocks on a reset event until SignalSilentComplete sets it.
 * In interactive mode it builds the WPF window, hooks the exception handlers and runs the
 * dispatcher loop. Either branch ends by passing the view model's FinalResult to Engine.Quit, so
 * the view model is created in both branches.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using FlowchartAddIn.Burn.WPF.Services;
using FlowchartAddIn.Burn.WPF.ViewModels;
using FlowchartAddIn.Burn.WPF.Views;
using WixToolset.BootstrapperApplicationApi;
using MessageBox = System.Windows.MessageBox;

namespace FlowchartAddIn.Burn.WPF
{
    public class FlowchartBootstrapper : BootstrapperApplication
    {
        /// <summary>
        /// Static so other code can reach the UI thread; it stays null in silent mode because only
        /// the interactive branch assigns it.
        /// </summary>
        public static Dispatcher? Dispatcher { get; private set; }
        public IBootstrapperCommand? Command { get; private set; }
        public IEngine? Engine => engine;
        public static bool IsSilentMode { get; private set; }

        private ApplicationViewModel? _viewModel;
        /// <summary>
        /// Created only in silent mode; while it is null, SignalSilentComplete does nothing.
        /// </summary>
        private static ManualResetEventSlim? _silentComplete;

        protected override void OnCreate(CreateEventArgs args)
        {
            base.OnCreate(args);
            Command = args.Command;
        }

        protected override void Run()
        {
            // Any display mode other than Full or Passive counts as silent.
            IsSilentMode = Command!.Display != Display.Full && Command.Display != Display.Passive;

            var parsed = Command!.ParseCommandLine();
            foreach (var arg in parsed.UnknownCommandLineArgs)
            {
                // Case-insensitive substring match, so both -notelemetry and /NoTelemetry=1 turn
                // analytics off; the first match ends the scan.
                if (arg.IndexOf("notelemetry", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    InstallerAnalyticsService.IsEnabled = false;
                    break;
                }
            }

            InstallerTrackingFlow.Init(Engine!);

            if (IsSilentMode)
            {
                _silentComplete = new ManualResetEventSlim(false);
                _viewModel = new ApplicationViewModel(this);
                Engine!.Detect();
                _silentComplete.Wait();
            }
            else
            {
                Dispatcher = Dispatcher.CurrentDispatcher;
                _viewModel = new ApplicationViewModel(this);

                var app = new System.Windows.Application();
                var mainWindow = new MainWindow();
                mainWindow.DataContext = _viewModel;
                mainWindow.Show();
                _viewModel.SetWindowHandle(mainWindow);

                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    var ex = e.ExceptionObject as Exception;
                    _viewModel.LogMessage($"Unhandled exception: {ex}", LogLevel.Error);
                    _viewModel.ShowErrorPage("An unexpected error occurred", ex?.Message ?? "Unknown error");
                };
                Dispatcher.UnhandledException += (s, e) =>
                {
                    // Marking the exception handled keeps the dispatcher loop alive so the error
                    // page can be shown instead of the loop ending.
                    e.Handled = true;
                    _viewModel.LogMessage($"Dispatcher exception: {e.Exception}", LogLevel.Error);
                    _viewModel.ShowErrorPage("An unexpected error occurred", e.Exception?.Message ?? "Unknown error");
                };

                Engine!.Detect();

                // Blocks until the dispatcher shuts down; only then does Engine.Quit below run.
                Dispatcher.Run();
            }

            Engine.Quit(_viewModel.FinalResult);
        }

        internal static void SignalSilentComplete()
        {
            _silentComplete?.Set();
        }
    }
}
