/*
 * Drives the feedback dialog's view models, message bridge and services through a private
 * WeakReferenceMessenger, collects what they send in _received, then asserts on what arrived. The
 * bridge is fed raw page text, and the submit service posts to a LocalListener. The temp-folder
 * checks compare the temp directory's contents before and after. xUnit builds a new instance for
 * each test, so each test has its own messenger and list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using FlowchartAddIn.Feedback;
using FlowchartAddIn.Feedback.Appzi.Bridge;
using FlowchartAddIn.Feedback.Appzi.Data;
using FlowchartAddIn.Feedback.Appzi.Enums;
using FlowchartAddIn.Feedback.Appzi.Messages;
using FlowchartAddIn.Feedback.Appzi.Services;
using FlowchartAddIn.Feedback.Appzi.Vm;
using FlowchartAddIn.Feedback.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FlowchartAddIn.Tests;

/// <summary>The feedback dialog's jobs through its view models, bridge and services; never the internet.</summary>
public class FeedbackTests
{
    /// <summary>
    /// A messenger per test instance keeps the view models' registrations out of other tests, as a
    /// shared static messenger would not.
    /// </summary>
    private readonly IMessenger _messenger = new WeakReferenceMessenger();
    private readonly List<object> _received = new List<object>();

    public FeedbackTests()
    {
        // _received is the recipient for all three registrations. The field keeps it alive while
        // the messenger holds it weakly, and each handler appends to it, so the list keeps send
        // order.
        _messenger.Register<WindowSizeChangedMessage>(_received, (r, m) => _received.Add(m));
        _messenger.Register<CloseWindow>(_received, (r, m) => _received.Add(m));
        _messenger.Register<SurveyEventMessage>(_received, (r, m) => _received.Add(m));
    }

    /// <summary>
    /// Close ends by disposing the survey's WebView controller, whose WPF field types Mono cannot
    /// load; what Close does before that (temp folder, messenger) is what these tests check.
    /// </summary>
    private static void Close(MainVm vm)
    {
        // The filter swallows TypeLoadException only where the Mono.Runtime type exists; on any
        // other runtime it still fails the test.
        try
        {
            vm.Close();
        }
        catch (TypeLoadException) when (Type.GetType("Mono.Runtime") != null)
        {
        }
    }

    [Fact]
    public void MainVmSizesTheWindowAndClosesOnDismiss()
    {
        var vm = new MainVm(_messenger);

        // Ready with 640 and 480 yields one size message carrying both values, as Height 640 and
        // Width 480. The height change of 720 that follows yields Height only, with Width null.
        _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.Ready, new SurveyReadyEventPayload(640, 480)));
        _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.DesiredHeightChanged, 720));
        // This Dismissed yields a CloseWindow. The same event sent after Close must not, which is
        // why exactly one CloseWindow is expected.
        _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.Dismissed, "close"));
        Close(vm);
        _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.Dismissed, "after close"));

        var sizes = _received.OfType<WindowSizeChangedMessage>().ToList();
        Assert.Equal(2, sizes.Count);
        Assert.Equal((640.0, 480.0), (sizes[0].Height, sizes[0].Width));
        Assert.Equal(720.0, sizes[1].Height);
        Assert.Null(sizes[1].Width);
        Assert.Single(_received.OfType<CloseWindow>());
    }

    [Fact]
    public void MainVmCloseRemovesTheTempFolderItMade()
    {
        // Subtracting the folders that existed before construction leaves the one MainVm created,
        // which Close must delete.
        var before = Directory.GetDirectories(Path.GetTempPath());
        var vm = new MainVm(_messenger);
        var made = Directory.GetDirectories(Path.GetTempPath()).Except(before).ToList();

        Close(vm);

        Assert.Single(made);
        Assert.False(Directory.Exists(made[0]));
    }

    [Fact]
    public void AppziVmFollowsLoadStatusAndFailsOnSurveyLoadError()
    {
        var vm = new AppziVm(Guid.NewGuid(), _messenger, new TempFilesService());
        Assert.Equal(SurveyLoadStatus.Loading, vm.SurveyStatus);

        _messenger.Send(new AppziWebViewLoadStatusMessage(SurveyLoadStatus.Loaded));
        Assert.Equal(SurveyLoadStatus.Loaded, vm.SurveyStatus);
        _messenger.Send(new AppziWebViewLoadStatusMessage(SurveyLoadStatus.Error));
        Assert.Equal(SurveyLoadStatus.Error, vm.SurveyStatus);
        // Load-status messages are mirrored as they come, but the bridge's SurveyLoadError event
        // sets Failed, a state separate from Error.
        _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.SurveyLoadError));
        Assert.Equal(SurveyLoadStatus.Failed, vm.SurveyStatus);
    }

    [Fact]
    public void BridgeTurnsPageMessagesIntoSurveyEvents()
    {
        var bridge = new AppziMessageBridge(_messenger);

        // A w-ready object maps desiredHeight 600 and desiredWidth 420 to a
        // SurveyReadyEventPayload on a Ready event.
        bridge.HandleMessage("{\"type\":\"w-ready\",\"desiredHeight\":600,\"desiredWidth\":420}");
        // This input is a JSON string whose text is itself JSON. It still parses, and w-size's
        // height 777 becomes the DesiredHeightChanged payload as a plain integer.
        bridge.HandleMessage("\"{\\\"type\\\":\\\"w-size\\\",\\\"height\\\":777}\"");
        bridge.HandleMessage("{\"type\":\"w-dismiss\",\"reason\":\"closed\"}");
        bridge.HandleMessage("{\"type\":\"s-err\"}");
        // Text that isn't JSON and the sa-activate type add no SurveyEventMessage, so six inputs
        // give four events.
        bridge.HandleMessage("not json");
        bridge.HandleMessage("{\"type\":\"sa-activate\"}");

        var events = _received.OfType<SurveyEventMessage>().ToList();
        Assert.Equal(new[] { AppziBridgeMessageType.Ready, AppziBridgeMessageType.DesiredHeightChanged, AppziBridgeMessageType.Dismissed, AppziBridgeMessageType.SurveyLoadError },
            events.Select(e => e.MessageType).ToArray());
        var ready = Assert.IsType<SurveyReadyEventPayload>(events[0].Payload);
        Assert.Equal((600.0, 420.0), (ready.DesiredHeight, ready.DesiredWidth));
        Assert.Equal(777, events[1].Payload);
    }

    [Fact]
    public void SubmitIntentBecomesSubmittedUntilTheFieldServiceIsDisposed()
    {
        var bridge = new AppziMessageBridge(_messenger);
        var fieldService = new AppziSubmitSurveyFieldService(_messenger, bridge);

        bridge.HandleMessage("{\"type\":\"w-submit-intent\",\"configId\":\"survey-1\",\"payload\":{\"rating\":5}}");
        // After Dispose the second intent is ignored. Assert.Single also shows that the bridge
        // itself publishes no event for w-submit-intent.
        fieldService.Dispose();
        bridge.HandleMessage("{\"type\":\"w-submit-intent\",\"configId\":\"survey-2\",\"payload\":{}}");

        var submitted = Assert.Single(_received.OfType<SurveyEventMessage>());
        Assert.Equal(AppziBridgeMessageType.Submitted, submitted.MessageType);
        var payload = Assert.IsType<SurveySubmitEventPayload>(submitted.Payload);
        Assert.Equal("survey-1", payload.SurveyId);
        Assert.Equal(5, (int)payload.Feedback["rating"]!);
    }

    [Fact]
    public async Task SubmitServicePostsTheAnswersWithTheAdditionalData()
    {
        using var listener = new LocalListener();
        var data = new AppziData().Set("key1", "value1").Set("key2", 2);

        await new AppziSubmitService(listener.Url).SubmitFeedback("survey-1", JObject.Parse("{\"rating\":5}"), data);

        var raw = listener.Next()!;
        var body = JObject.Parse(raw);
        Assert.Equal("survey-1", (string)body["surveyId"]!);
        Assert.Equal(5, (int)body["feedback"]!["rating"]!);
        Assert.Equal("value1", (string)body["additionalData"]!["key1"]!);
        Assert.Equal(2, (int)body["additionalData"]!["key2"]!);
        // createdAt is matched in the raw text because JObject.Parse turns date strings into
        // DateTime values. The pattern requires whole seconds and a trailing Z.
        Assert.Matches(@"""createdAt"":\s*""\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}Z""", raw);
    }

    [Fact]
    public async Task SubmitServiceFaultsOnAnErrorAnswer()
    {
        using var listener = new LocalListener(500);

        // With a 500 answer and null additional data, the task faults with HttpRequestException
        // instead of completing.
        await Assert.ThrowsAsync<HttpRequestException>(() => new AppziSubmitService(listener.Url).SubmitFeedback("survey-1", new JObject(), null));
    }

    [Fact]
    public void TempFilesServiceRecreatesItsFolderAndRemovesEverything()
    {
        var service = new TempFilesService();
        service.CreateTempFolder();
        var folder = service.GetTempFolderPath();
        // The extension is passed without a dot here and with one below, where the result must end
        // in exactly .html.
        File.WriteAllText(service.GenTempFileNameWithExtension("txt"), "x");

        service.RemoveTempFolderAndFiles();
        Assert.False(Directory.Exists(folder));

        // Asking for a name after removal recreates the same folder path, so the service keeps
        // that path across removals.
        var file = service.GenTempFileNameWithExtension(".html");
        Assert.Equal(folder, Path.GetDirectoryName(file));
        Assert.Equal(".html", Path.GetExtension(file));
        Assert.True(Directory.Exists(folder));
        service.RemoveTempFolderAndFiles();
        Assert.False(Directory.Exists(folder));
    }
}
