using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using FlowchartAddIn.Feedback.Appzi.Data;
using FlowchartAddIn.Feedback.Appzi.Messages;

namespace FlowchartAddIn.Feedback;

/// <summary>
/// Wires one MainWindow to one MainVm through the messenger and resizes the window when the survey
/// asks.
/// </summary>
public class Controller
{
    private IMessenger _messenger;
    private MainWindow _mainWindow;
    private MainVm _mainVm;
    
    public MainWindow Build(IMessenger messenger)
    {
        _messenger = messenger;

        var additionalData = BuildAdditionalData();
        
        _mainVm = new MainVm(messenger, additionalData);

        _mainWindow = new MainWindow {DataContext = _mainVm};
        
        RegisterToMessages();

        _mainWindow.Closing += MainWindow_OnClosing;

        return _mainWindow;
    }
    
    /// <summary>
    /// If you want to submit additional data with the survey submit (see https://docs.appzi.io/docs/connected-data/properties#additional-properties-on-submit)
    /// You can pass it to the survey submit service 
    /// </summary>
    private IAppziData? BuildAdditionalData()
    {
        return new AppziData()
            .Set("key1", "value1")
            .Set("key2", 2);
    }

    private void RegisterToMessages()
    {
        _messenger.Register<CloseWindow>(this, (recipient, message) =>
        {
            // Detaching Closing first stops MainWindow_OnClosing from running Close on the view
            // model a second time when Close fires the event.
            _mainWindow.Closing -= MainWindow_OnClosing;
            _messenger.UnregisterAll(this);
            _mainVm.Close();
            _mainWindow.Close();
        });
        
        _messenger.Register<WindowSizeChangedMessage>(this, (recipient, message) =>
        {
            if (message.Height.HasValue)
                SetCalculatedHeight(message.Height.Value);
            
            if (message.Width.HasValue)
                AnimateWindowProperty("Width", _mainWindow.Width, message.Width.Value / GetDpiScale());
        });
    }

    /// <summary>
    /// Covers the window being closed by the user or system rather than by a CloseWindow message.
    /// </summary>
    private void MainWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        //unregister to prevent memory leak. In case the window was closed before message was sent from VM.
        _mainWindow.Closing -= MainWindow_OnClosing;
        _messenger.UnregisterAll(this);
        _mainVm.Close();
    }

    /// <summary>
    /// Adjust window height to enable to show the whole Appzi survey without stretching the window
    /// </summary>
    /// <remarks>
    /// 'rawHeight' received from Appzi is actual device pixels. The WPF layout expects device independent pixels.
    /// So we need to divide the value by the DPI scale factor.
    /// </remarks>
    private void SetCalculatedHeight(double rawHeight)
    {
        var windowBounds = new Rect(new Size(_mainWindow.Width, _mainWindow.Height));

        var dpiScale = GetDpiScale();

        // Convert the height from raw pixels to device independent pixels by dividing by the DPI scale factor.
        var surveyControlHeight = rawHeight / dpiScale;

        // Without the named control no offset can be measured, so the survey height alone becomes
        // the window height.
        if (_mainWindow.FindName("SurveyControl") is not FrameworkElement surveyControl)
        {
            AnimateWindowProperty("Height", _mainWindow.Height, surveyControlHeight);
            return;
        }

        var surveyControlSize = new Rect(new Size(surveyControl.ActualWidth, surveyControl.ActualHeight));
            
        //the height padding between window total height and survey height
        var heightOffset = (windowBounds.Bottom - windowBounds.Top) - (surveyControlSize.Bottom - surveyControlSize.Top);

        var calculatedHeight = surveyControlHeight + heightOffset;

        AnimateWindowProperty("Height", _mainWindow.Height, calculatedHeight);
    }

    private double GetDpiScale()
    {
        var source = PresentationSource.FromVisual(_mainWindow);
        if (source?.CompositionTarget != null)
        {
            // M22 is the vertical scale; at 150 percent scaling it is 1.5, so a raw height of 600
            // becomes 400.
            return source.CompositionTarget.TransformToDevice.M22;
        }
        // Before the window has a presentation source no scale is known, so raw pixels are used
        // unchanged.
        return 1.0;
    }

    private readonly Duration _animationDuration = new Duration(TimeSpan.FromMilliseconds(250));

    private void AnimateWindowProperty(string propertyName, double fromValue, double toValue)
    {
        var originalResizeMode = _mainWindow.ResizeMode;
        // Temporarily allows resizing so the animated size takes effect even when the window is
        // set to a fixed size; the original mode returns on completion.
        _mainWindow.ResizeMode = ResizeMode.CanResize;

        var animation = new DoubleAnimation(fromValue, toValue, _animationDuration)
        {
            EasingFunction = new PowerEase { EasingMode = EasingMode.EaseOut }
        };

        animation.Completed += (sender, e) =>
        {
            _mainWindow.ResizeMode = originalResizeMode;
        };

        var property = propertyName == "Width" ? Window.WidthProperty : Window.HeightProperty;
        _mainWindow.BeginAnimation(property, animation);
    }
}
