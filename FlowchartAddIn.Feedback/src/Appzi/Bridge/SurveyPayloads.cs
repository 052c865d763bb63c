using Newtonsoft.Json.Linq;

namespace FlowchartAddIn.Feedback.Appzi.Bridge;

/// <summary>The size the survey asks for when it is ready, in device pixels.</summary>
public class SurveyReadyEventPayload
{
    public SurveyReadyEventPayload(double desiredHeight, double desiredWidth)
    {
        DesiredHeight = desiredHeight;
        DesiredWidth = desiredWidth;
    }

    public double DesiredHeight { get; }

    public double DesiredWidth { get; }
}

/// <summary>The answers of a submitted survey.</summary>
public class SurveySubmitEventPayload
{
    public SurveySubmitEventPayload(string surveyId, JToken feedback)
    {
        SurveyId = surveyId;
        Feedback = feedback;
    }

    public string SurveyId { get; }

    public JToken Feedback { get; }
}
