namespace FlowchartAddIn.Feedback.Appzi.Enums;

public enum SurveyLoadStatus
{
    Loading,
    Loaded,
    /// <summary>The survey page's navigation failed.</summary>
    Error,
    /// <summary>No connection, no WebView2, or the survey reported a load error.</summary>
    Failed,
}
