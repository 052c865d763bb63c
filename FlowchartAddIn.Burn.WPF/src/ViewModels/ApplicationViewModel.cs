/*
 * View model for the setup wizard: it exposes one CurrentPage plus a visibility flag per page, and
 * reacts both to engine-driven callbacks (welcome, uninstall, complete) and to user commands.
 * Install, uninstall and repair requests all pass through a POWERPNT process check that either
 * shows a page asking the user to close it or goes straight to the progress page, which calls
 * PlanAction with the chosen action. Page changes and outcomes are reported through
 * InstallerAnalyticsService, and the session is flushed and disposed before setup is closed or
 * cancelled. A shared flag makes cancel-and-shutdown happen at most once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FlowchartAddIn.Burn.WPF.Bootstrapper;
using FlowchartAddIn.Burn.WPF.Helpers;
using FlowchartAddIn.Burn.WPF.Services;
using WixToolset.BootstrapperApplicationApi;

namespace FlowchartAddIn.Burn.WPF.ViewModels
{
    public class ApplicationViewModel : BootstrapperManager
    {
        #region Fields

        private InstallerPage _currentPage;
        private string _titleBarText;
        private bool _licenseAccepted;
        private string _finishTitle;
        private string _finishSubtitle;
        private bool _showLaunchPowerPoint;
        private bool _isLaunchPowerPointChecked;
        private string _errorMessage;
        private string _errorDetails;
        private bool _isInstallButtonEnabled;
        private string _powerPointCloseError;
        /// <summary>
        /// Action the user picked before the POWERPNT check; the close and cancel handlers read it
        /// to know which action to continue or which page to return to.
        /// </summary>
        private LaunchAction _pendingLaunchAction = LaunchAction.Unknown;
        /// <summary>
        /// Used as an Interlocked flag: 0 while no shutdown has been requested, 1 once one has.
        /// </summary>
        private int _shutdownRequested;

        #endregion

        #region Current Page

        public InstallerPage CurrentPage
        {
            get => _currentPage;
            // Notifications fire only on a real change, and every Is...PageVisible property is
            // raised too because each is derived from CurrentPage.
            set
            {
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                    OnPropertyChanged(nameof(IsWelcomePageVisible));
                    OnPropertyChanged(nameof(IsUninstallPageVisible));
                    OnPropertyChanged(nameof(IsLicensePageVisible));
                    OnPropertyChanged(nameof(IsPowerPointStatePageVisible));
                    OnPropertyChanged(nameof(IsProgressPageVisible));
                    OnPropertyChanged(nameof(IsFinishPageVisible));
                    OnPropertyChanged(nameof(IsErrorPageVisible));
                }
            }
        }

        #endregion

        #region Visibility Properties

        public bool IsWelcomePageVisible => CurrentPage == InstallerPage.Welcome;
        public bool IsUninstallPageVisible => CurrentPage == InstallerPage.Uninstall;
        public bool IsLicensePageVisible => CurrentPage == InstallerPage.License;
        public bool IsPowerPointStatePageVisible => CurrentPage == InstallerPage.PowerPointState;
        public bool IsProgressPageVisible => CurrentPage == InstallerPage.Progress;
        public bool IsFinishPageVisible => CurrentPage == InstallerPage.Finish;
        public bool IsErrorPageVisible => CurrentPage == InstallerPage.Error;

        #endregion

        #region Observed Properties

        public string TitleBarText
        {
            get => _titleBarText;
            set
            {
                _titleBarText = value;
                OnPropertyChanged(nameof(TitleBarText));
            }
        }

        public string InstallPath => Constants.InstallPath;

        public bool LicenseAccepted
        {
            get => _licenseAccepted;
            set
            {
                _licenseAccepted = value;
                OnPropertyChanged(nameof(LicenseAccepted));
                // IsLicenseNextEnabled is computed from this value, so its change is raised here
                // as well.
                OnPropertyChanged(nameof(IsLicenseNextEnabled));
            }
        }

        public bool IsLicenseNextEnabled => LicenseAccepted;

        /// <summary>
        /// Filled once in the constructor with the raw text of the embedded EULA, or an empty
        /// string if it cannot be read.
        /// </summary>
        public string LicenseText { get; private set; }

        public string FinishTitle
        {
            get => _finishTitle;
            set
            {
                _finishTitle = value;
                OnPropertyChanged(nameof(FinishTitle));
            }
        }

        public string FinishSubtitle
        {
            get => _finishSubtitle;
            set
            {
                _finishSubtitle = value;
                OnPropertyChanged(nameof(FinishSubtitle));
            }
        }

        public bool ShowLaunchPowerPoint
        {
            get => _showLaunchPowerPoint;
            set
            {
                _showLaunchPowerPoint = value;
                OnPropertyChanged(nameof(ShowLaunchPowerPoint));
            }
        }

        public bool IsLaunchPowerPointChecked
        {
            get => _isLaunchPowerPointChecked;
            set
            {
                _isLaunchPowerPointChecked = value;
                OnPropertyChanged(nameof(IsLaunchPowerPointChecked));
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }

        public string ErrorDetails
        {
            get => _errorDetails;
            set
            {
                _errorDetails = value;
                OnPropertyChanged(nameof(ErrorDetails));
            }
        }

        public bool IsInstallButtonEnabled
        {
            get => _isInstallButtonEnabled;
            set { _isInstallButtonEnabled = value; OnPropertyChanged(nameof(IsInstallButtonEnabled)); }
        }

        public string PowerPointCloseError
        {
            get => _powerPointCloseError;
            set
            {
                _powerPointCloseError = value;
                OnPropertyChanged(nameof(PowerPointCloseError));
                // HasPowerPointCloseError is derived from this field, so both are raised; setting
                // null or an empty string hides the error.
                OnPropertyChanged(nameof(HasPowerPointCloseError));
            }
        }

        public bool HasPowerPointCloseError => !string.IsNullOrEmpty(_powerPointCloseError);

        #endregion

        #region Commands

        public RelayCommand InstallCommand { get; }
        public RelayCommand UninstallCommand { get; }
        public RelayCommand ReinstallCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand LicenseBackCommand { get; }
        public RelayCommand LicenseNextCommand { get; }
        public RelayCommand FinishCommand { get; }
        public RelayCommand RetryCommand { get; }
        public RelayCommand PowerPointCloseCommand { get; }
        public RelayCommand PowerPointCancelCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Sets the defaults the first page needs, with the launch option both shown and checked,
        /// and wires each command to its handler; only LicenseNextCommand has a can-execute
        /// condition, tied to the license checkbox.
        /// </summary>
        public ApplicationViewModel(FlowchartBootstrapper bootstrapper) : base(bootstrapper)
        {
            TitleBarText = "Torsavan Flowchart Setup";
            IsInstallButtonEnabled = true;
            IsLaunchPowerPointChecked = true;
            ShowLaunchPowerPoint = true;
            LicenseText = LoadLicenseText();

            InstallCommand = new RelayCommand(_ => OnInstall());
            UninstallCommand = new RelayCommand(_ => OnUninstall());
            ReinstallCommand = new RelayCommand(_ => OnReinstall());
            CancelCommand = new RelayCommand(_ => OnCancel());
            LicenseBackCommand = new RelayCommand(_ => OnLicenseBack());
            LicenseNextCommand = new RelayCommand(_ => OnLicenseNext(), _ => IsLicenseNextEnabled);
            FinishCommand = new RelayCommand(_ => OnFinish());
            RetryCommand = new RelayCommand(_ => OnRetry());
            // The async handler catches its own exceptions, so nothing escapes from this
            // fire-and-forget lambda.
            PowerPointCloseCommand = new RelayCommand(async _ => await OnPowerPointCloseAsync());
            PowerPointCancelCommand = new RelayCommand(_ => OnPowerPointCancel());
        }

        #endregion

        #region BootstrapperManager Overrides

        protected override void GotoWelcomeView()
        {
            TitleBarText = "Torsavan Flowchart Setup";
            // The analytics session starts as an install, or as a repair when the engine's
            // LaunchAction is Repair.
            InstallerAnalyticsService.Instance.Initialize(isUninstall: false, isRepair: LaunchAction == LaunchAction.Repair);
            CurrentPage = InstallerPage.Welcome;
            InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
            {
                ["page_name"] = "Welcome"
            });
        }

        protected override void GotoUninstallView()
        {
            TitleBarText = "Uninstall Torsavan Flowchart";
            InstallerAnalyticsService.Instance.Initialize(isUninstall: true, isRepair: false);
            CurrentPage = InstallerPage.Uninstall;
            InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
            {
                ["page_name"] = "Uninstall"
            });
        }

        protected override void TransitionToCompletePhase()
        {
            // Any non-negative Status counts as success; a negative one is shown as eight hex
            // digits, so a Status of -1 appears as FFFFFFFF.
            if (Status >= 0)
            {
                SetFinishContent();
                CurrentPage = InstallerPage.Finish;
                InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
                {
                    ["page_name"] = "Finish"
                });
            }
            else
            {
                ShowErrorPage("Installation failed", $"Error code: {Status:X8}");
            }
        }

        #endregion

        #region Page Navigation

        /// <summary>
        /// Plain page switch with no analytics event, unlike the command handlers.
        /// </summary>
        public void GotoPage(InstallerPage page)
        {
            CurrentPage = page;
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Does not start installing: it only moves to the license page, and the install begins
        /// from OnLicenseNext.
        /// </summary>
        private void OnInstall()
        {
            CurrentPage = InstallerPage.License;
            InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
            {
                ["page_name"] = "License"
            });
        }

        private void OnUninstall()
        {
            InstallerAnalyticsService.Instance.Track("Uninstall Started", new Dictionary<string, object>
            {
                ["duration_seconds"] = GetElapsedSeconds()
            });
            TryProceedThroughPowerPointCheck(LaunchAction.Uninstall);
        }

        private void OnReinstall()
        {
            InstallerAnalyticsService.Instance.Track("Repair Started", null);
            // Repair goes through the same POWERPNT check as install and uninstall.
            TryProceedThroughPowerPointCheck(LaunchAction.Repair);
        }

        private void OnCancel()
        {
            TryRequestUserCancelAndShutdown("CancelButton");
        }

        /// <summary>
        /// Cancels and exits once: the Interlocked swap returns 0 only to the first caller, which
        /// records the cancel event and shuts down with code 1602. Every later call, whether from
        /// the button or the window close, returns false and does nothing.
        /// </summary>
        public bool TryRequestUserCancelAndShutdown(string source)
        {
            if (Interlocked.Exchange(ref _shutdownRequested, 1) != 0)
            {
                return false;
            }

            // The cancel event is sent with TrackSync, then the service is flushed and disposed,
            // all before ShutDownWithCode, so recording finishes before shutdown begins.
            InstallerAnalyticsService.Instance.TrackSync("Installer Cancelled", new Dictionary<string, object>
            {
                ["current_page"] = CurrentPage.ToString(),
                ["duration_seconds"] = GetElapsedSeconds(),
                ["cancel_source"] = source ?? "Unknown"
            });
            InstallerAnalyticsService.Instance.Flush();
            InstallerAnalyticsService.Instance.Dispose();
            ShutDownWithCode(1602);
            return true;
        }

        private void OnLicenseBack()
        {
            CurrentPage = InstallerPage.Welcome;
            InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
            {
                ["page_name"] = "Welcome"
            });
        }

        private void OnLicenseNext()
        {
            InstallerAnalyticsService.Instance.Track("License Accepted", null);
            InstallerAnalyticsService.Instance.Track("Installer Started", null);
            // Both events are queued before the POWERPNT check, so they are recorded even if the
            // user then declines to close it.
            TryProceedThroughPowerPointCheck(LaunchAction.Install);
        }

        private void OnFinish()
        {
            // Launches only when the option is both visible and checked; uninstall hides it, so no
            // launch follows an uninstall. A failed launch is ignored so closing still happens.
            if (IsLaunchPowerPointChecked && ShowLaunchPowerPoint)
            {
                try
                {
                    System.Diagnostics.Process.Start("powerpnt.exe");
                    InstallerAnalyticsService.Instance.TrackSync("PowerPoint Launched", null);
                }
                catch { }
            }

            // Flush analytics events and finish the session before closing
            InstallerAnalyticsService.Instance.Flush();
            InstallerAnalyticsService.Instance.Dispose();

            CloseSetup();
        }

        private void OnRetry()
        {
            // Returns to the welcome page without running detection again; the user restarts the
            // flow from there.
            CurrentPage = InstallerPage.Welcome;
            InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
            {
                ["page_name"] = "Welcome"
            });
        }

        /// <summary>
        /// Records the action and clears any earlier close error. If a POWERPNT process is running,
        /// the user is sent to the close page and the action waits there; otherwise it goes to
        /// progress at once. The finally block disposes every Process object returned, whichever
        /// branch runs.
        /// </summary>
        private void TryProceedThroughPowerPointCheck(LaunchAction action)
        {
            _pendingLaunchAction = action;
            PowerPointCloseError = null;

            var procs = System.Diagnostics.Process.GetProcessesByName("POWERPNT");
            try
            {
                if (procs.Length > 0)
                {
                    InstallerAnalyticsService.Instance.Track("PowerPoint Detected Running", null);
                    CurrentPage = InstallerPage.PowerPointState;
                    InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
                    {
                        ["page_name"] = "PowerPointState"
                    });
                }
                else
                {
                    GoToProgress(action);
                }
            }
            finally
            {
                foreach (var p in procs) p.Dispose();
            }
        }

        private async Task OnPowerPointCloseAsync()
        {
            try
            {
                PowerPointCloseError = null;
                // Each process is asked to close its main window, given up to 5 seconds, then
                // killed if still running; an error on one process is ignored and the loop moves
                // on. With two processes that ignore the request, this takes about 10 seconds
                // before the one-second delay below.
                foreach (var proc in System.Diagnostics.Process.GetProcessesByName("POWERPNT"))
                {
                    using (proc)
                    {
                        try
                        {
                            proc.CloseMainWindow();
                            proc.WaitForExit(5000);
                            if (!proc.HasExited)
                                proc.Kill();
                        }
                        catch { /* proc may have already exited */ }
                    }
                }

                // Gives exiting processes a moment before the list is read again.
                await Task.Delay(1000);

                var remaining = System.Diagnostics.Process.GetProcessesByName("POWERPNT");
                bool stillRunning;
                try
                {
                    stillRunning = remaining.Length > 0;
                }
                finally
                {
                    foreach (var p in remaining) p.Dispose();
                }

                // If any POWERPNT process survives, the user stays on this page with an error
                // message and can try again; only when none remain does the pending action
                // continue.
                if (stillRunning)
                {
                    InstallerAnalyticsService.Instance.Track("PowerPoint Close Failed", null);
                    PowerPointCloseError = "Could not close PowerPoint. Please close it manually and try again.";
                }
                else
                {
                    InstallerAnalyticsService.Instance.Track("PowerPoint Close Accepted", null);
                    GoToProgress(_pendingLaunchAction);
                }
            }
            catch { }
        }

        private void OnPowerPointCancel()
        {
            InstallerAnalyticsService.Instance.Track("PowerPoint Close Declined", null);
            // Declining returns to the page the action came from: Uninstall for uninstall, Welcome
            // for install and repair.
            if (_pendingLaunchAction == LaunchAction.Uninstall)
            {
                CurrentPage = InstallerPage.Uninstall;
                InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
                {
                    ["page_name"] = "Uninstall"
                });
            }
            else
            {
                CurrentPage = InstallerPage.Welcome;
                InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
                {
                    ["page_name"] = "Welcome"
                });
            }
        }


        private void GoToProgress(LaunchAction action)
        {
            // Install, and any action other than Uninstall or Repair, gets the installing text.
            string progressMessage = action switch
            {
                LaunchAction.Uninstall => "Torsavan Flowchart is uninstalling...",
                LaunchAction.Repair => "Torsavan Flowchart is reinstalling...",
                _ => "Torsavan Flowchart is installing...",
            };

            // The page, message and percent are reset before PlanAction so the progress page
            // starts from zero rather than showing values from an earlier run.
            CurrentPage = InstallerPage.Progress;
            ProgressMessage = progressMessage;
            ProgressPercent = 0;
            InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
            {
                ["page_name"] = "Progress"
            });
            PlanAction(action);
        }

        private void SetFinishContent()
        {
            // Chosen from the engine's LaunchAction; uninstall hides the launch option so OnFinish
            // will not start POWERPNT. Completion events are sent with TrackSync.
            switch (LaunchAction)
            {
                case LaunchAction.Uninstall:
                    FinishTitle = "Uninstallation Complete";
                    FinishSubtitle = "Torsavan Flowchart has been removed from your computer.";
                    ShowLaunchPowerPoint = false;
                    InstallerAnalyticsService.Instance.TrackSync("Uninstall Completed", new Dictionary<string, object>
                    {
                        ["duration_seconds"] = GetElapsedSeconds()
                    });
                    break;
                case LaunchAction.Repair:
                    FinishTitle = "Reinstallation Complete";
                    FinishSubtitle = "Torsavan Flowchart has been reinstalled successfully. Open PowerPoint to get started.";
                    ShowLaunchPowerPoint = true;
                    InstallerAnalyticsService.Instance.TrackSync("Repair Completed", new Dictionary<string, object>
                    {
                        ["duration_seconds"] = GetElapsedSeconds()
                    });
                    break;
                default:
                    FinishTitle = "Installation Complete";
                    FinishSubtitle = "Torsavan Flowchart has been installed successfully. Open PowerPoint to get started.";
                    ShowLaunchPowerPoint = true;
                    InstallerAnalyticsService.Instance.TrackSync("Installer Completed", new Dictionary<string, object>
                    {
                        ["duration_seconds"] = GetElapsedSeconds()
                    });
                    break;
            }
        }

        /// <summary>
        /// Public so the bootstrapper's unhandled-exception handlers can use it as well as
        /// TransitionToCompletePhase; a null details string is replaced with a fixed message.
        /// </summary>
        public void ShowErrorPage(string message, string details)
        {
            ErrorMessage = message;
            ErrorDetails = details ?? "No additional details available.";
            CurrentPage = InstallerPage.Error;
            InstallerAnalyticsService.Instance.Track("Installer Page Viewed", new Dictionary<string, object>
            {
                ["page_name"] = "Error"
            });
            // The failure event follows LaunchAction; anything other than Uninstall or Repair is
            // reported as an install failure.
            string failedEvent = LaunchAction == LaunchAction.Uninstall ? "Uninstall Failed"
                : LaunchAction == LaunchAction.Repair ? "Repair Failed"
                : "Installer Failed";
            InstallerAnalyticsService.Instance.TrackSync(failedEvent, new Dictionary<string, object>
            {
                ["error_message"] = message,
                ["duration_seconds"] = GetElapsedSeconds()
            });
        }

        /// <summary>
        /// Set when the view model is created, so every duration_seconds value is measured from
        /// setup start, not from the start of the chosen action.
        /// </summary>
        private readonly DateTime _startTime = DateTime.UtcNow;

        private double GetElapsedSeconds()
        {
            // Rounded to one decimal, so 12.34 elapsed seconds is reported as 12.3.
            return Math.Round((DateTime.UtcNow - _startTime).TotalSeconds, 1);
        }

        /// <summary>
        /// Reads the embedded EULA as raw RTF text; a missing resource or a read error gives an
        /// empty string instead of an exception.
        /// </summary>
        private string LoadLicenseText()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream("FlowchartAddIn.Burn.WPF.Resources.Eula.rtf");
                if (stream != null)
                {
                    using var reader = new System.IO.StreamReader(stream);
                    return reader.ReadToEnd();
                }
            }
            catch { }
            return string.Empty;
        }

        #endregion
    }
}
