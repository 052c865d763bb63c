/*
 * Builds the JSON body for one survey submit and posts it to the given endpoint, or to the default
 * Appzi one when none is given. The body holds the portal id, survey id, raw answers, the
 * additional data converted key by key to JSON, and a UTC creation time.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using FlowchartAddIn.Feedback.Appzi.Common;
using FlowchartAddIn.Feedback.Appzi.Data;
using Newtonsoft.Json.Linq;

namespace FlowchartAddIn.Feedback.Appzi.Services;

/// <summary>Posts a survey's answers with the additional data to Appzi's collect API.</summary>
public class AppziSubmitService
{
    /// <summary>
    /// One static HttpClient is shared by every instance and keeps its default timeout.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient();
    private readonly string _endpoint;

    public AppziSubmitService(string? endpoint = null)
    {
        _endpoint = endpoint ?? AppziUrls.SubmitFeedbackApiEndpoint;
    }

    /// <summary>The task faults when the request fails or the answer is not a success.</summary>
    public async Task SubmitFeedback(string surveyId, JToken feedback, IAppziData? additionalData)
    {
        var data = new JObject();
        if (additionalData != null)
            foreach (var pair in additionalData)
                data[pair.Key] = JToken.FromObject(pair.Value);

        var body = new JObject
        {
            ["portalId"] = AppziIds.PortalId,
            ["surveyId"] = surveyId,
            ["feedback"] = feedback,
            ["additionalData"] = data,
            ["createdAt"] = DateTime.UtcNow.ToString(Constants.DateTimeFormat, CultureInfo.InvariantCulture),
        };

        using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        using var response = await Client.PostAsync(_endpoint, content).ConfigureAwait(false);
        // A non-success status throws HttpRequestException here, which faults the returned task.
        response.EnsureSuccessStatusCode();
    }
}
