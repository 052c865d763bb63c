using System;

namespace FlowchartAddIn.Feedback.Appzi.Common;

public class AppziIds
{
    /// <summary>
    /// Parsed on every read; the string must stay a valid Guid or the constructor throws.
    /// </summary>
    public static Guid ProductFeedbackSurveyId 
    { 
        get
        {
            var surveyId = "00000000-0000-0000-0000-000000000000";
            return new Guid(surveyId);
        }
    }
    
    public static string PortalId
    {
        get
        {
            var portalId = "YOUR_PORTAL_ID";
            return portalId;
        }
    }

   
    
}
