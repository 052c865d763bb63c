using FlowchartAddIn.Feedback.Appzi.Bridge;
using FlowchartAddIn.Feedback.Appzi.Enums;

namespace FlowchartAddIn.Feedback.Appzi.Messages;

/// <summary>A message from the survey page, as the bridge understood it.</summary>
public class SurveyEventMessage
{
    public SurveyEventMessage(AppziBridgeMessageType messageType, object? payload = null)
    {
        MessageType = messageType;
        Payload = payload;
    }

    public AppziBridgeMessageType MessageType { get; }

    public object? Payload { get; }
}

public class AppziWebViewLoadStatusMessage
{
    public AppziWebViewLoadStatusMessage(SurveyLoadStatus surveyLoadStatus)
    {
        SurveyLoadStatus = surveyLoadStatus;
    }

    public SurveyLoadStatus SurveyLoadStatus { get; }
}

/// <summary>Asks the controller to close the dialog.</summary>
public class CloseWindow
{
}

/// <summary>A new window size; a null side stays as it is.</summary>
public class WindowSizeChangedMessage
{
    public WindowSizeChangedMessage(double? height, double? width)
    {
        Height = height;
        Width = width;
    }

    public double? Height { get; }

    public double? Width { get; }
}
