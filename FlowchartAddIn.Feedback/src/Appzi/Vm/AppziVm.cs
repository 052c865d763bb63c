/*
 * View model for the embedded survey browser. It exposes SurveyStatus, which starts as Loading and
 * changes to Failed if the load command gets no WebView2, the connectivity probe fails, browser
 * start-up throws, or a SurveyLoadError event arrives. Other status changes come from
 * AppziWebViewLoadStatusMessage over the shared messenger. On the first load it builds an
 * AppziWebViewSurveyController and initializes it with the survey id; on later loads it reloads
 * the page that is already there. MainVm owns this object and disposes it when the window closes.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using FlowchartAddIn.Feedback.Appzi.Bridge;
using FlowchartAddIn.Feedback.Appzi.Controller;
using FlowchartAddIn.Feedback.Appzi.Enums;
using FlowchartAddIn.Feedback.Appzi.Messages;
using FlowchartAddIn.Feedback.Util;
using Microsoft.Web.WebView2.Wpf;
using Serilog;

namespace FlowchartAddIn.Feedback.Appzi.Vm;

public class AppziVm : ObservableObject, IDisposable
{
    private readonly Guid _surveyId;
    private readonly IMessenger _messenger;
    private readonly ITempFilesService _tempFilesService;
    private SurveyLoadStatus _surveyStatus;
    /// <summary>
    /// Stays null until the first load creates it, which is why Dispose uses a null check.
    /// </summary>
    private AppziWebViewSurveyController _controller;

    public AppziVm(Guid surveyId, IMessenger messenger, ITempFilesService tempFilesService)
    {
        _surveyId = surveyId;
        _messenger = messenger;
        _tempFilesService = tempFilesService;

        SurveyStatus = SurveyLoadStatus.Loading;

        WebView2LoadedCommand = new RelayCommand<object>(WebView2Loaded);
        
        // Both registrations stay in place until Dispose calls UnregisterAll.
        _messenger.Register<AppziWebViewLoadStatusMessage>(this, OnWebViewLoadStatusChanged);

        _messenger.Register<SurveyEventMessage>(this, OnSurveyErrorMessageHandler);
    }

    public SurveyLoadStatus SurveyStatus
    {
        get => _surveyStatus;
        set => SetProperty(ref _surveyStatus, value);
    }

    public IRelayCommand<object> WebView2LoadedCommand { get; set; }
    
    private async void WebView2Loaded(object commandParameter)
    {
        // The view must pass the WebView2 control itself as the command parameter; null or any
        // other object marks the survey as Failed.
        if (commandParameter is not WebView2 wv2)
        {
            SurveyStatus = SurveyLoadStatus.Failed;
            return;
        }

        // The probe runs before any browser work, so an offline machine shows Failed without a
        // controller ever being created.
        if (!await IsInternetAvailableAsync())
        {
            SurveyStatus = SurveyLoadStatus.Failed;
            return;
        }

        if (!wv2.IsInitialized || wv2.CoreWebView2 == null)
        {
            try
            {
                _controller = new AppziWebViewSurveyController(wv2, _messenger, _tempFilesService);
                await _controller.InitializeAsync(_surveyId);
            }
            catch (Exception ex)
            {
                // A missing browser runtime or a failed environment start shows Failed instead of
                // escaping this async void handler.
                Log.Error("AppziVm failed to start the survey browser. Error: " + ex);
                SurveyStatus = SurveyLoadStatus.Failed;
            }
        }
        else
        {
            // A browser that is already initialized is reused by reloading its page, not by
            // building a second controller.
            wv2.CoreWebView2.Reload();
        }
    }
    
    /// <summary>
    /// Returns true only for a 2xx response within the timeout; a non-success code, a timeout
    /// (which HttpClient raises as an exception), or any other error returns false.
    /// </summary>
    private async Task<bool> IsInternetAvailableAsync()
    {
        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(Common.Constants.InternetConnectionTimeOut);
            using var response = await client.GetAsync(Common.Constants.AppziApiVersionUrl);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }


    private void OnWebViewLoadStatusChanged(object recipient, AppziWebViewLoadStatusMessage message)
    {
        SurveyStatus = message.SurveyLoadStatus;
    }
    
     private void OnSurveyErrorMessageHandler(object recipient, SurveyEventMessage message)
    {
        // Only the load error event matters here; MainVm handles the other survey events.
        if (message.MessageType == AppziBridgeMessageType.SurveyLoadError)
        {
            SurveyStatus = SurveyLoadStatus.Failed;
        }
    }

    public void Dispose()
    {
        _messenger.UnregisterAll(this);
        _controller?.Dispose();
    }
}
