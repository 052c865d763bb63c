/*
 * Root view model of the feedback window. The constructor creates the temp folder, then the
 * AppziVm for the product survey, then subscribes to survey events. Each event is turned into a
 * window action: height or size changes become WindowSizeChangedMessage for the Controller, a
 * submission is sent to the submit service together with the optional extra data, and a dismissal
 * sends CloseWindow. Close must run once when the window goes away; it deletes the temp folder and
 * releases the child view model.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using FlowchartAddIn.Feedback.Appzi.Bridge;
using FlowchartAddIn.Feedback.Appzi.Data;
using FlowchartAddIn.Feedback.Appzi.Enums;
using FlowchartAddIn.Feedback.Appzi.Messages;
using FlowchartAddIn.Feedback.Appzi.Services;
using FlowchartAddIn.Feedback.Appzi.Vm;
using FlowchartAddIn.Feedback.Util;
using Serilog;

namespace FlowchartAddIn.Feedback;

public class MainVm : ObservableObject
{
    private AppziVm _appziVm;
    private readonly IMessenger _messenger;
    private readonly ITempFilesService _tempFilesService;
    /// <summary>
    /// May be null; it is passed unchanged with every submission.
    /// </summary>
    private readonly IAppziData? _additionalFeedbackData;

    public MainVm(IMessenger messenger, IAppziData? additionalFeedbackData = null)
    {
        _tempFilesService = new TempFilesService();
        // Created before AppziVm gets the service, so GetTempFolderPath returns a real path rather
        // than null from then on.
        _tempFilesService.CreateTempFolder();
        _messenger = messenger;
        _additionalFeedbackData = additionalFeedbackData;
        
        AppziVm = new AppziVm(Appzi.Common.AppziIds.ProductFeedbackSurveyId, _messenger, _tempFilesService);
        
        // AppziVm also registers for this message, so each survey event reaches both view models.
        _messenger.Register<SurveyEventMessage>(this, OnSurveyEventMessageHandler);
    }

    private void OnSurveyEventMessageHandler(object recipient, SurveyEventMessage message)
    {
        switch (message.MessageType)
        {
            // A payload that is not an int is ignored; the null width means only the height is
            // animated.
            case AppziBridgeMessageType.DesiredHeightChanged
                when message.Payload is int height:
            {
                _messenger.Send(new WindowSizeChangedMessage(height, null));
                break;
            }
            //https://docs.appzi.io/docs/embedding/integrations/desktop-application#ready
            case AppziBridgeMessageType.Ready when message.Payload is SurveyReadyEventPayload mp:
            {
                //Size the window to the desired height and width from the survey 
                _messenger.Send(new WindowSizeChangedMessage(mp.DesiredHeight, mp.DesiredWidth));
                break;
            }
            //https://docs.appzi.io/docs/embedding/integrations/desktop-application#submitted
            case AppziBridgeMessageType.Submitted:
            {
                //https://docs.appzi.io/docs/embedding/integrations/desktop-application#submitted
                if (message.Payload is not SurveySubmitEventPayload payload) break;
                var appziSubmitService = new AppziSubmitService();
                // Not awaited: the window stays open, success is not reported, and a failure is
                // only logged from the continuation.
                appziSubmitService.SubmitFeedback(payload.SurveyId, payload.Feedback, _additionalFeedbackData).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        Log.Error("AppziFloatingSurvey OnSurveyEventMessageHandler failed to submit feedback for SurveyId: " + payload.SurveyId + ". Error: " + task.Exception?.GetBaseException().Message);
                    }
                });
                break;
            }
            //https://docs.appzi.io/docs/embedding/integrations/desktop-application#dismissed
            case AppziBridgeMessageType.Dismissed:
            {
                // This is the only event here that closes the window; the Controller reacts to
                // CloseWindow.
                _messenger.Send(new CloseWindow());
                break;
            }
        }
    }


    public AppziVm AppziVm
    {
        get => _appziVm;
        set => SetProperty(ref _appziVm, value);
    }
    
    /// <summary>
    /// The Controller calls this on CloseWindow or when the window starts closing; it unhooks
    /// itself first, so Close runs once.
    /// </summary>
    public void Close()
    {
        //remove temp folder
        _tempFilesService.RemoveTempFolderAndFiles();
        _messenger.UnregisterAll(this);
        AppziVm.Dispose();
    }
}
