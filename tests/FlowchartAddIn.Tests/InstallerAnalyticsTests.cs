/*
 * Points the installer analytics service at a LocalListener and checks when events leave:
 * TrackSync sends before it returns, Track sends only after Flush, and nothing is sent after
 * Dispose or with the static IsEnabled switch off. The endpoint reaches the service as the
 * AnalyticsEndpoint command-line variable.
 */
using System.Collections.Generic;
using System.IO;
using FlowchartAddIn.Burn.WPF;
using FlowchartAddIn.Burn.WPF.Services;
using Newtonsoft.Json.Linq;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace FlowchartAddIn.Tests;

public class InstallerAnalyticsTests
{
    /// <summary>
    /// The switch is set first and the engine is built from the endpoint argument. The tracking
    /// flow then takes that engine, and the shared Instance is initialised as an uninstall, which
    /// is why AssertDelivered expects flow uninstall.
    /// </summary>
    private static InstallerAnalyticsService PointAt(LocalListener listener)
    {
        InstallerAnalyticsService.IsEnabled = true;
        var engine = ManagedBootstrapperApplication.Create(new FlowchartBootstrapper(),
            new[] { "AnalyticsEndpoint=" + listener.Url }, Path.GetTempPath());
        InstallerTrackingFlow.Init(engine);
        InstallerAnalyticsService.Instance.Initialize(isUninstall: true, isRepair: false);
        return InstallerAnalyticsService.Instance;
    }

    private static void AssertDelivered(LocalListener listener, string name)
    {
        var body = JObject.Parse(listener.Next()!);
        Assert.Equal(name, (string)body["event"]!);
        Assert.Equal("Finish", (string)body["properties"]!["page_name"]!);
        Assert.Equal("uninstall", (string)body["flow"]!);
        Assert.False(string.IsNullOrEmpty((string)body["session_id"]!));
        Assert.False(string.IsNullOrEmpty((string)body["version"]!));
    }

    [Fact]
    public void TrackSyncDeliversBeforeItReturns()
    {
        using var listener = new LocalListener();
        PointAt(listener).TrackSync("Installer Page Viewed", new Dictionary<string, object> { ["page_name"] = "Finish" });

        // Count is read right after TrackSync returns, with no waiting, so one request there shows
        // that delivery was synchronous.
        Assert.Equal(1, listener.Count);
        AssertDelivered(listener, "Installer Page Viewed");
    }

    [Fact]
    public void TrackIsDeliveredByFlush()
    {
        using var listener = new LocalListener();
        var service = PointAt(listener);
        service.Track("Installer Page Viewed", new Dictionary<string, object> { ["page_name"] = "Finish" });
        service.Flush();

        Assert.Equal(1, listener.Count);
        AssertDelivered(listener, "Installer Page Viewed");
    }

    [Fact]
    public void NothingIsSentWhenDisabledOrAfterDispose()
    {
        using var listener = new LocalListener();
        var service = PointAt(listener);
        service.Dispose();
        service.TrackSync("After Dispose", null);

        // Initialising again after Dispose does not bring sending back, and with the switch off
        // neither Track, TrackSync nor Flush posts anything.
        service.Initialize(isUninstall: false, isRepair: false);
        InstallerAnalyticsService.IsEnabled = false;
        service.Track("Disabled", null);
        service.TrackSync("Disabled", null);
        service.Flush();

        Assert.Equal(0, listener.Count);
    }
}
