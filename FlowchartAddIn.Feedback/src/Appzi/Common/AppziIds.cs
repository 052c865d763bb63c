/*
 * Supplies the survey id and portal id as static properties. MainVm passes the survey id to
 * AppziVm, which loads that survey.
 */
using System;

namespace FlowchartAddIn.Feedback.Appzi.Common;

public class AppziIds
{
    public static Guid ProductFeedbackSurveyId 
    { 
        get
        {
            return new Guid("00000000-0000-0000-0000-000000000000");
        }
    }
    
    public static string PortalId
    {
        get
        {
            return "YOUR_PORTAL_ID";
        }
    }

   
    
}
