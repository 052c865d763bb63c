using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FlowchartAddIn.Burn.WPF;
using FlowchartAddIn.Burn.WPF.Bootstrapper;
using FlowchartAddIn.Burn.WPF.Services;
using FlowchartAddIn.Burn.WPF.ViewModels;
using Newtonsoft.Json.Linq;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace FlowchartAddIn.Tests;

/// <summary>
/// The installer's jobs through FlowchartBootstrapper, ApplicationViewModel and the stand-in engine.
/// The tests do the host's part of Run (which opens a window): create, track, build the view model, detect.
/// </summary>
public class InstallerTests : IDisposable
{
    private readonly string _registrationFolder = Path.Combine(Path.GetTempPath(), "FlowchartTests", Guid.NewGuid().ToString("N"));

    public InstallerTests()
    {
        // IsEnabled is static and outlives each test, so every test starts with analytics off and
        // turns it on only where it checks events.
        InstallerAnalyticsService.IsEnabled = false;
    }

    public void Dispose()
    {
        // The path is the engine's folder, the file MakeRegistrationUnwritable wrote, or absent
        // when nothing was applied.
        if (Directory.Exists(_registrationFolder))
            Directory.Delete(_registrationFolder, true);
        else if (File.Exists(_registrationFolder))
            File.Delete(_registrationFolder);
    }

    private ApplicationViewModel Start(params string[] args)
    {
        var bootstrapper = new FlowchartBootstrapper();
        ManagedBootstrapperApplication.Create(bootstrapper, args, _registrationFolder);
        InstallerTrackingFlow.Init(bootstrapper.Engine!);
        var vm = new ApplicationViewModel(bootstrapper);
        // Handlers run in the order they were added, so this one runs once the view model has handled detect.
        var detected = new ManualResetEventSlim();
        bootstrapper.DetectComplete += (_, _) => detected.Set();
        bootstrapper.Engine!.Detect();
        // The ten-second bound turns a detect that never completes into a failed assertion instead
        // of a hung test.
        Assert.True(detected.Wait(TimeSpan.FromSeconds(10)));
        return vm;
    }

    private static void InstallFromWelcome(ApplicationViewModel vm)
    {
        Assert.Equal(InstallerPage.Welcome, vm.CurrentPage);
        vm.InstallCommand.Execute(null);
        Assert.Equal(InstallerPage.License, vm.CurrentPage);
        vm.LicenseAccepted = true;
        // Next is enabled only after LicenseAccepted is set, as the last test shows, and it starts
        // the install.
        vm.LicenseNextCommand.Execute(null);
    }

    /// <summary>A file where the registration folder should be makes the engine's write fail.</summary>
    private void MakeRegistrationUnwritable()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_registrationFolder)!);
        File.WriteAllText(_registrationFolder, "not a folder");
    }

    private ApplicationViewModel InstallToFinish(params string[] args)
    {
        var vm = Start(args);
        InstallFromWelcome(vm);
        // The page changes later, so it is polled for up to ten seconds.
        Wait.Until(() => vm.CurrentPage == InstallerPage.Finish);
        return vm;
    }

    [Fact]
    public void FreshInstallGoesFromWelcomeThroughLicenseToFinishAndTracksThePages()
    {
        using var listener = new LocalListener();
        InstallerAnalyticsService.IsEnabled = true;
        var vm = InstallToFinish("AnalyticsEndpoint=" + listener.Url);

        Assert.Equal("Installation Complete", vm.FinishTitle);
        Assert.True(vm.ShowLaunchPowerPoint);
        Assert.Equal(100, vm.ProgressPercent);
        // Track does not wait, so the page views may arrive in any order.
        var welcomeSeen = false;
        string? body;
        // Bodies are read until the install flow's Welcome view shows up. Next returns null after
        // five silent seconds, which ends the loop with welcomeSeen false.
        while (!welcomeSeen && (body = listener.Next()) != null)
        {
            var json = JObject.Parse(body);
            welcomeSeen = (string?)json["event"] == "Installer Page Viewed" && (string?)json["properties"]!["page_name"] == "Welcome"
                && (string?)json["flow"] == "install";
        }
        Assert.True(welcomeSeen);

        vm.IsLaunchPowerPointChecked = false;
        vm.FinishCommand.Execute(null);
        // With the launch option off, Finish ends with result 0.
        Assert.Equal(0, vm.FinalResult);
    }

    /// <summary>
    /// Uninstall removes the registration, so the next Start opens on Welcome; repair leaves it in
    /// place, so the next Start opens on Uninstall again.
    /// </summary>
    [Theory]
    [InlineData(LaunchAction.Uninstall, "Uninstallation Complete", false, InstallerPage.Welcome)]
    [InlineData(LaunchAction.Repair, "Reinstallation Complete", true, InstallerPage.Uninstall)]
    public void InstalledBundleShowsUninstallPageWhoseActionsEndOnFinish(LaunchAction action, string title, bool launchOption, InstallerPage nextRun)
    {
        // This first install only registers the bundle in the shared folder; its view model is
        // discarded.
        InstallToFinish();
        var vm = Start();
        Assert.Equal(InstallerPage.Uninstall, vm.CurrentPage);

        (action == LaunchAction.Uninstall ? vm.UninstallCommand : vm.ReinstallCommand).Execute(null);
        Wait.Until(() => vm.CurrentPage == InstallerPage.Finish);

        Assert.Equal(action, vm.LaunchAction);
        Assert.Equal(title, vm.FinishTitle);
        Assert.Equal(launchOption, vm.ShowLaunchPowerPoint);
        Assert.Equal(nextRun, Start().CurrentPage);
    }

    [Fact]
    public void RunningPowerPointHoldsTheActionUntilItIsClosed()
    {
        InstallToFinish();
        var vm = Start();
        // A process of the test's own named POWERPNT: a copy of sleep.
        var powerPoint = Path.Combine(_registrationFolder, "POWERPNT");
        // /bin/sleep exists only on Unix-like systems. The copy is named POWERPNT and sleeps 60
        // seconds, which outlasts the test unless it is closed.
        File.Copy("/bin/sleep", powerPoint);
        using var process = Process.Start(powerPoint, "60");

        vm.UninstallCommand.Execute(null);
        // While POWERPNT runs, Uninstall stops on the PowerPointState page, and cancelling returns
        // to Uninstall without acting.
        Assert.Equal(InstallerPage.PowerPointState, vm.CurrentPage);
        vm.PowerPointCancelCommand.Execute(null);
        Assert.Equal(InstallerPage.Uninstall, vm.CurrentPage);

        vm.UninstallCommand.Execute(null);
        // The close command ends the process, as HasExited confirms, and lets the uninstall run on
        // to Finish.
        vm.PowerPointCloseCommand.Execute(null);
        Wait.Until(() => vm.CurrentPage == InstallerPage.Finish);

        Assert.True(process.HasExited);
        Assert.Equal("Uninstallation Complete", vm.FinishTitle);
    }

    [Fact]
    public void FailedApplyShowsTheErrorCodeAndRetryReturnsToWelcome()
    {
        MakeRegistrationUnwritable();
        var vm = Start();

        InstallFromWelcome(vm);
        Wait.Until(() => vm.CurrentPage == InstallerPage.Error);

        Assert.True(vm.Status < 0);
        // Status is negative, and ErrorDetails is the Error code: prefix followed by eight
        // uppercase hex digits.
        Assert.Matches("^Error code: [0-9A-F]{8}$", vm.ErrorDetails);
        vm.RetryCommand.Execute(null);
        Assert.Equal(InstallerPage.Welcome, vm.CurrentPage);
    }

    [Fact]
    public void QuietModeAppliesTheCommandsActionWithoutPagesAndEndsWithItsResult()
    {
        MakeRegistrationUnwritable();
        // Run sets quiet mode from the command's display before it builds the view model; it opens no window then.
        var silentMode = typeof(FlowchartBootstrapper).GetProperty(nameof(FlowchartBootstrapper.IsSilentMode))!;
        silentMode.SetValue(null, true);
        try
        {
            var bootstrapper = new FlowchartBootstrapper();
            // /quiet and /repair set the display and the action, and Detect alone then leads on to
            // apply without any command.
            ManagedBootstrapperApplication.Create(bootstrapper, new[] { "/quiet", "/repair" }, _registrationFolder);
            var vm = new ApplicationViewModel(bootstrapper);
            var applied = new ManualResetEventSlim();
            bootstrapper.ApplyComplete += (_, _) => applied.Set();
            bootstrapper.Engine!.Detect();

            Assert.True(applied.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(LaunchAction.Repair, vm.LaunchAction);
            // The unwritable folder makes the repair fail. Quiet mode returns that negative Status
            // as FinalResult and shows no Error page.
            Assert.True(vm.FinalResult < 0);
            Assert.Equal(vm.Status, vm.FinalResult);
            Assert.NotEqual(InstallerPage.Error, vm.CurrentPage);
        }
        finally
        {
            silentMode.SetValue(null, false);
        }
    }

    [Fact]
    public void CancelEndsWith1602Once()
    {
        var vm = Start();

        vm.CancelCommand.Execute(null);

        Assert.Equal(1602, vm.FinalResult);
        // Cancel has already requested shutdown with 1602, so a second request, here from the
        // window's close button, is refused.
        Assert.False(vm.TryRequestUserCancelAndShutdown("WindowCloseButton"));
    }

    [Fact]
    public void LicenseNextIsRefusedUntilTheLicenseIsAccepted()
    {
        var vm = Start();
        Assert.Equal(InstallerPage.Welcome, vm.CurrentPage);
        vm.InstallCommand.Execute(null);

        // The license text is RTF, recognised by its leading {\rtf.
        Assert.StartsWith(@"{\rtf", vm.LicenseText);
        Assert.False(vm.LicenseNextCommand.CanExecute(null));
        vm.LicenseAccepted = true;
        // CanExecute follows LicenseAccepted, and Back returns to Welcome.
        Assert.True(vm.LicenseNextCommand.CanExecute(null));
        vm.LicenseBackCommand.Execute(null);
        Assert.Equal(InstallerPage.Welcome, vm.CurrentPage);
    }
}
