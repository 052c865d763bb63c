/*
 * The kinds of survey events sent as SurveyEventMessage.
 */
namespace FlowchartAddIn.Feedback.Appzi.Bridge;

public enum AppziBridgeMessageType
{
    Ready,
    DesiredHeightChanged,
    Submitted,
    Dismissed,
    SurveyLoadError,
}
