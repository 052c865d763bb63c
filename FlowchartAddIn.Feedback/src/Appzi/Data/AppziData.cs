/*
 * Survey submit extras kept as a dictionary; Set overwrites any existing key and returns the same
 * instance, so calls chain.
 */
using System.Collections.Generic;

namespace FlowchartAddIn.Feedback.Appzi.Data;

/// <summary>Additional properties sent with a survey submit.</summary>
public interface IAppziData : IReadOnlyDictionary<string, object>
{
}

public class AppziData : Dictionary<string, object>, IAppziData
{
    public AppziData Set(string key, object value)
    {
        this[key] = value;
        return this;
    }
}
