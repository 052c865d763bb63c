/*
 * Holds the survey page and submit API addresses. It also builds a browser temp folder path under
 * a given folder, with a fresh Guid name on every call.
 */
using System;
using System.IO;

namespace FlowchartAddIn.Feedback.Appzi.Common;

public class AppziUrls
{
    public static string EmbeddableNonBrowserSurveyUrl => "https://w.appzi.io/nba.html";
    public static string SubmitFeedbackApiEndpoint => "https://api.appzi.io/api/collect";
    public static string GetWebViewTempFolder(string brabetroTempFolder)
    {
        return Path.Combine(brabetroTempFolder, Guid.NewGuid().ToString());
    }
}
