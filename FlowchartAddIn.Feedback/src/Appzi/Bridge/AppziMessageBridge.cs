/*
 * Parses each web message from the survey WebView and dispatches on its type field. Ready, size,
 * dismiss and error messages become SurveyEventMessages on the messenger, with payloads read from
 * the message. A submit intent raises SubmitIntentReceived instead, which
 * AppziSubmitSurveyFieldService turns into a Submitted message. AttachWebView subscribes to one
 * CoreWebView2 and Dispose unsubscribes from it, and HandleMessage can also be called directly
 * with JSON text.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using FlowchartAddIn.Feedback.Appzi.Common;
using FlowchartAddIn.Feedback.Appzi.Messages;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace FlowchartAddIn.Feedback.Appzi.Bridge;

/// <summary>
/// Listens to the survey page's web messages and turns them into SurveyEventMessages on the
/// messenger; submit intents go to SubmitIntentReceived instead.
/// </summary>
public class AppziMessageBridge : IDisposable
{
    private readonly IMessenger _messenger;
    private CoreWebView2? _coreWebView;

    public AppziMessageBridge(IMessenger messenger)
    {
        _messenger = messenger;
    }

    /// <summary>A w-submit-intent message: its configId and its payload.</summary>
    public event Action<string, JToken>? SubmitIntentReceived;

    public void AttachWebView(CoreWebView2 coreWebView)
    {
        _coreWebView = coreWebView;
        _coreWebView.WebMessageReceived += OnWebMessageReceived;
    }

    private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        HandleMessage(e.WebMessageAsJson);
    }

    /// <summary>Handles one page message, given as its JSON text.</summary>
    public void HandleMessage(string json)
    {
        JObject message;
        try
        {
            // A page may post its object as a JSON string, which arrives quoted.
            var token = JToken.Parse(json);
            // A string token such as "{\"type\":\"ready\"}" is parsed a second time as the object
            // itself; a number or array fails the cast with InvalidCastException, and malformed
            // JSON raises a JsonException, so both end in the catch below.
            message = token.Type == JTokenType.String ? JObject.Parse((string)token!) : (JObject)token;
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidCastException)
        {
            Log.Warning("AppziMessageBridge ignored a message that is not a JSON object: " + json);
            return;
        }

        // A message with no type field, or with a type matching none of the cases, falls through
        // the switch and is dropped without a log.
        switch ((string?)message[Constants.MessageType])
        {
            case Constants.MessageTypeReady:
                // A missing or null size becomes 0, so a ready message without sizes gives a
                // payload of 0 by 0.
                _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.Ready, new SurveyReadyEventPayload(
                    (double?)message[Constants.MessagePropertyNameDesiredHeight] ?? 0,
                    (double?)message[Constants.MessagePropertyNameDesiredWidth] ?? 0)));
                break;
            case Constants.MessageTypeSize:
                _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.DesiredHeightChanged,
                    (int?)message[Constants.MessagePropertyNameHeight] ?? 0));
                break;
            case Constants.MessageTypeDismiss:
                _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.Dismissed,
                    (string?)message[Constants.MessagePropertyNameReason]));
                break;
            case Constants.MessageTypeError:
                _messenger.Send(new SurveyEventMessage(AppziBridgeMessageType.SurveyLoadError));
                break;
            case Constants.MessageTypeSubmitIntent:
                // A missing configId becomes an empty string and a missing payload an empty
                // JObject, so handlers never receive null.
                SubmitIntentReceived?.Invoke(
                    (string?)message[Constants.MessagePropertyNameConfigId] ?? string.Empty,
                    message[Constants.MessagePropertyNamePayload] ?? new JObject());
                break;
        }
    }

    public void Dispose()
    {
        if (_coreWebView != null)
        {
            // Clearing the field makes a second Dispose do nothing.
            _coreWebView.WebMessageReceived -= OnWebMessageReceived;
            _coreWebView = null;
        }
    }
}
