/*
 * Hosts an online survey inside a WebView2 control and reports its load state over a shared
 * messenger. The constructor builds a message bridge and a field-submit service on that same
 * messenger. InitializeAsync announces Loading, creates a browser environment with no proxy and a
 * profile in a temp folder, waits for the core to exist, attaches the bridge, and then navigates
 * to the survey URL. Each finished navigation is then reported as Loaded or Error. Dispose
 * releases the two services first, then stops and disposes the web view.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using FlowchartAddIn.Feedback.Appzi.Common;
using FlowchartAddIn.Feedback.Appzi.Bridge;
using FlowchartAddIn.Feedback.Appzi.Enums;
using FlowchartAddIn.Feedback.Appzi.Messages;
using FlowchartAddIn.Feedback.Appzi.Services;
using FlowchartAddIn.Feedback.Util;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FlowchartAddIn.Feedback.Appzi.Controller;

public class AppziWebViewSurveyController : IDisposable
{
    private readonly IMessenger _messenger;
    private readonly ITempFilesService _tempFilesService;
    /// <summary>
    /// The bridge is passed to the submit service below, so both share one bridge and one
    /// messenger.
    /// </summary>
    private readonly AppziMessageBridge _appziBridge;
    private WebView2? _webView;
    private CoreWebView2Environment? _webView2Environment;
    private AppziSubmitSurveyFieldService _appziSubmitSurveyFieldService;

    public AppziWebViewSurveyController(WebView2 webView, IMessenger messenger, ITempFilesService tempFilesService)
    {
        _webView = webView;
        _messenger = messenger;
        _tempFilesService = tempFilesService;
        _appziBridge = new AppziMessageBridge(_messenger);
        _appziSubmitSurveyFieldService = new AppziSubmitSurveyFieldService(_messenger, _appziBridge);
    }

    public async Task InitializeAsync(Guid surveyId)
    {
        // Sent before any await, so listeners can show a loading state while the browser process
        // starts.
        _messenger.Send(new AppziWebViewLoadStatusMessage(SurveyLoadStatus.Loading));

        // Subscribed before EnsureCoreWebView2Async so that zoom and the default context menus are
        // turned off as soon as the core exists.
        _webView.CoreWebView2InitializationCompleted +=
            (_, _) =>
            {
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            };

        // Create environment with no proxy
        var options = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--no-proxy-server" // Bypass proxy
        };

        // When we create the environment, WebView2 will asynchronously start the browser process.
        _webView2Environment = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: AppziUrls.GetWebViewTempFolder(_tempFilesService.GetTempFolderPath()),
            options);

        //Pass the created environment to the EnsureCoreWebView2Async() method,
        // which will asynchronously complete the WebView2 initialization. ie CoreWebView2 is not null.
        await _webView.EnsureCoreWebView2Async(_webView2Environment);

        // CoreWebView2 stays null until EnsureCoreWebView2Async completes, so the bridge can only
        // be attached here.
        _appziBridge.AttachWebView(_webView.CoreWebView2);
        _webView.CoreWebView2.NavigationCompleted += (_, args) =>
        {
            // This handler runs for every navigation in this view, not just the first, so later
            // navigations also push Loaded or Error.
            _messenger.Send(new AppziWebViewLoadStatusMessage(args.IsSuccess ? SurveyLoadStatus.Loaded : SurveyLoadStatus.Error));
        };

        // Setting Source starts the navigation; the Guid is written in its default hyphenated form
        // as the surveyId query value.
        _webView.Source = new Uri($"{AppziUrls.EmbeddableNonBrowserSurveyUrl}?surveyId={surveyId}");
    }

    #region Dispose
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cleanup happens only when called from Dispose; with disposing false nothing is released.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        _appziSubmitSurveyFieldService.Dispose();
        // The bridge is disposed while the web view it was attached to still exists.
        _appziBridge.Dispose();

        if (_webView != null)
        {
            // CoreWebView2 is null if InitializeAsync never got past initialization, hence the
            // null-conditional call.
            _webView.CoreWebView2?.Stop();
            _webView.Dispose();
            _webView = null;
        }

        _webView2Environment = null;
    }

    #endregion
}
