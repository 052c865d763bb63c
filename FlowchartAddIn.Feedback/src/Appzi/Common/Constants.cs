/*
 * Collects the fixed values used to talk to the survey service: service addresses, the
 * connectivity timeout, window message type and property names, JSON keys for the script bridge,
 * the window title and a timestamp format. Every member is a compile-time const, so any assembly
 * that references one bakes its value in when it is built.
 */
namespace FlowchartAddIn.Feedback.Appzi.Common;

public class Constants
{
    //Urls
    public const string Cdn = "https://w.appzi.io";
    public const string ApiEndpoint = "https://api.appzi.io";
    /// <summary>
    /// AppziVm sends a GET here only as a connectivity probe; the response body is not read.
    /// </summary>
    public const string AppziApiVersionUrl = "https://api.appzi.io/api/version";
    /// <summary>
    /// Used as the HttpClient timeout in AppziVm, so an unreachable service reads as offline after
    /// at most three seconds.
    /// </summary>
    public const int InternetConnectionTimeOut = 3; //seconds;
    

    //window messages types
    //https://docs.appzi.io/docs/embedding/integrations/desktop-application#embeddable-nba-html
    public const string MessageType = "type";
    /// <summary>
    /// These values must match the strings the embedded survey page uses, character for character.
    /// </summary>
    public const string MessageTypeReady = "w-ready";
    public const string MessageTypeSubmitIntent = "w-submit-intent";
    public const string MessageTypeDismiss = "w-dismiss";
    public const string MessageTypeSize = "w-size";
    public const string MessageTypeReEmit = "sa-re-emit";
    public const string MessageTypeActivate = "sa-activate";
    public const string MessageTypeError = "s-err";
    public const string MessageTypeExtBSet = "ext-b-set";
    
    //window message properties
    public const string MessagePropertyNameDesiredHeight = "desiredHeight";
    public const string MessagePropertyNameDesiredWidth = "desiredWidth";
    public const string MessagePropertyNameConfigId = "configId";
    public const string MessagePropertyNamePayload = "payload";
    public const string MessagePropertyNameHeight = "height";
    public const string MessagePropertyNameReason = "reason";
    
    //https://docs.appzi.io/docs/embedding/integrations/desktop-application#js-cs-api
    public const string JsonKeyType = "type";
    public const string JsonKeyIid = "iid";
    public const string JsonKeyT = "_t";
    public const string JsonKeyBlockId = "blockId";
    public const string JsonKeyValue = "value";
    public const string JsonKeyData = "data";
    public const string JsonKeyBlocks = "blocks";
    public const string JsonValueCs = "cs";
    public const string JsonValueJs = "js";
    
    
    //Generic
    public const string SurveyWindowTitle = "Send Feedback";
    /// <summary>
    /// T and Z are not .NET custom format specifiers, so they are written literally, and the format
    /// does not convert to UTC; callers must pass a UTC time for the Z suffix to be true.
    /// </summary>
    public const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ssZ";
    
}
