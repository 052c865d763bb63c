/*
 * Subscribes to the bridge's SubmitIntentReceived in its constructor and forwards each intent as a
 * Submitted SurveyEventMessage. The configId becomes the payload's survey id and the intent's
 * payload becomes its feedback.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using FlowchartAddIn.Feedback.Appzi.Bridge;
using FlowchartAddIn.Feedback.Appzi.Messages;
using Newtonsoft.Json.Linq;

namespace FlowchartAddIn.Feedback.Appzi.Services;

/// <summary>Turns each submit intent from the bridge into a Submitted message with the survey's answers.</summary>
public class AppziSubmitSurveyFieldService : IDisposable
{
    private readonly IMessenger _messenger;
    private readonly AppziMessageBridge _bridge;

    public AppziSubmitSurveyFieldService(IMessenger messenger, AppziMessageBridge bridge)
    {
        _messenger = messenger;
        _bridge = bridge;
        _bridge.SubmitIntentReceived += OnSubmitIntent;
    }

    private void OnSubmitIntent(string configId, JToken payload)
    {
        _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.Submitted, new SurveySubmitEventPayload(configId, payload)));
    }

    public void Dispose()
    {
        // Without this the bridge keeps a reference to the service and still sends Submitted
        // messages after disposal.
        _bridge.SubmitIntentReceived -= OnSubmitIntent;
    }
}
