/*
 * Drives setup through Burn's detect, plan and apply steps. Each engine event goes through
 * OnEngineEvent onto the UI dispatcher. DetectComplete then either opens a page or, in silent
 * mode, plans the command-line action at once. PlanComplete calls Apply only when the plan
 * succeeded, and ApplyComplete records the status and ends the step. Status carries each step's
 * HRESULT and becomes the exit code through EndStep or CloseSetup. Page changes are left to the
 * derived class's three abstract methods.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using WixToolset.BootstrapperApplicationApi;

namespace FlowchartAddIn.Burn.WPF.Bootstrapper
{
    /// <summary>
    /// The shared Burn manager: turns the engine's detect, plan and apply events into the steps of
    /// setup, and leaves the pages to the derived view model.
    /// </summary>
    public abstract class BootstrapperManager : INotifyPropertyChanged
    {
        private readonly FlowchartBootstrapper _bootstrapper;
        /// <summary>
        /// Stays IntPtr.Zero until SetWindowHandle is called, so in silent mode, or before the
        /// window exists, Apply is given a zero parent handle.
        /// </summary>
        private IntPtr _windowHandle;
        /// <summary>
        /// Written by DetectBegin and read by OnDetectComplete, which relies on the engine raising
        /// DetectBegin before DetectComplete.
        /// </summary>
        private bool _installed;
        private LaunchAction _launchAction;
        private int _status;
        private string _progressMessage;
        private int _progressPercent;

        protected BootstrapperManager(FlowchartBootstrapper bootstrapper)
        {
            _bootstrapper = bootstrapper;
            // The bootstrapper's Command must already be set here; the starting action is the one
            // the command line chose, for example Uninstall after /uninstall.
            _launchAction = bootstrapper.Command!.Action;

            bootstrapper.DetectBegin += (_, e) => OnEngineEvent(() => _installed = e.Installed);
            bootstrapper.DetectComplete += (_, e) => OnEngineEvent(() => OnDetectComplete(e.Status));
            bootstrapper.PlanComplete += (_, e) => OnEngineEvent(() => OnPlanComplete(e.Status));
            // Progress only sets the percentage; nothing in this class sets ProgressMessage.
            bootstrapper.Progress += (_, e) => OnEngineEvent(() => ProgressPercent = e.OverallPercentage);
            bootstrapper.ApplyComplete += (_, e) => OnEngineEvent(() =>
            {
                // Status is set before EndStep so that silent mode's FinalResult and the complete
                // page both see the apply result, not the plan result.
                Status = e.Status;
                EndStep();
            });
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public LaunchAction LaunchAction
        {
            get => _launchAction;
            set
            {
                _launchAction = value;
                OnPropertyChanged(nameof(LaunchAction));
            }
        }

        /// <summary>The HRESULT of the last engine step; negative means it failed.</summary>
        public int Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public string ProgressMessage
        {
            get => _progressMessage;
            set
            {
                _progressMessage = value;
                OnPropertyChanged(nameof(ProgressMessage));
            }
        }

        public int ProgressPercent
        {
            get => _progressPercent;
            set
            {
                _progressPercent = value;
                OnPropertyChanged(nameof(ProgressPercent));
            }
        }

        /// <summary>The code that Run hands to Engine.Quit.</summary>
        public int FinalResult { get; private set; }

        protected abstract void GotoWelcomeView();

        protected abstract void GotoUninstallView();

        protected abstract void TransitionToCompletePhase();

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void SetWindowHandle(Window window)
        {
            _windowHandle = new WindowInteropHelper(window).Handle;
        }

        public void PlanAction(LaunchAction action)
        {
            LaunchAction = action;
            // Only queues the plan; the result comes back later through PlanComplete and
            // OnPlanComplete.
            _bootstrapper.Engine!.Plan(action);
        }

        public void ShutDownWithCode(int code)
        {
            // FinalResult is set before signalling or shutting the dispatcher down, so whoever
            // reads it afterwards sees this code; when there is no dispatcher and not silent, only
            // FinalResult changes.
            FinalResult = code;
            if (FlowchartBootstrapper.IsSilentMode)
                FlowchartBootstrapper.SignalSilentComplete();
            else
                FlowchartBootstrapper.Dispatcher?.InvokeShutdown();
        }

        /// <summary>Ends setup with the result of the step that finished.</summary>
        public void CloseSetup()
        {
            ShutDownWithCode(Status);
        }

        public void LogMessage(string text, LogLevel level)
        {
            _bootstrapper.Engine?.Log(level, text);
        }

        private void OnDetectComplete(int status)
        {
            Status = status;
            if (FlowchartBootstrapper.IsSilentMode)
                PlanAction(_bootstrapper.Command!.Action);
            else if (_installed)
                GotoUninstallView();
            else
                GotoWelcomeView();
        }

        private void OnPlanComplete(int status)
        {
            Status = status;
            // HRESULTs of zero or above are success, so S_OK (0) and S_FALSE (1) go on to Apply,
            // while a failure such as 0x80004005 is negative and ends the step with that status.
            if (status >= 0)
                _bootstrapper.Engine!.Apply(_windowHandle);
            else
                EndStep();
        }

        private void EndStep()
        {
            // In silent mode the step's Status becomes the exit code directly; with a UI the
            // derived class shows completion and CloseSetup uses Status later.
            if (FlowchartBootstrapper.IsSilentMode)
            {
                FinalResult = Status;
                FlowchartBootstrapper.SignalSilentComplete();
            }
            else
            {
                TransitionToCompletePhase();
            }
        }

        /// <summary>
        /// Engine events arrive on Burn's thread; with a window they are handled on its dispatcher,
        /// without one (quiet mode) where they arrive.
        /// </summary>
        private static void OnEngineEvent(Action handle)
        {
            var dispatcher = FlowchartBootstrapper.Dispatcher;
            // Dispatcher.Invoke is synchronous, so the engine thread waits until the UI thread has
            // handled the event before its own work goes on.
            if (dispatcher == null || dispatcher.CheckAccess())
                handle();
            else
                dispatcher.Invoke(DispatcherPriority.Normal, handle);
        }
    }
}
