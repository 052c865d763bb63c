/*
 * Manages one temp folder per instance under the system temp path, named with a 32-digit
 * hyphen-free Guid. CreateTempFolder must run first; until then the path is null, and deleting it
 * then throws, which is logged. GenTempFileNameWithExtension only returns a unique path and does
 * not create the file. Deletion is recursive and logs failures instead of throwing.
 */
using System;
using System.IO;
using Serilog;

namespace FlowchartAddIn.Feedback.Util;

public class TempFilesService : ITempFilesService
{
    private string _tempFolderName;
    
    public void CreateTempFolder()
    {
        _tempFolderName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        if (!Directory.Exists(_tempFolderName))
            Directory.CreateDirectory(_tempFolderName);
    }

    public string GetTempFolderPath()
    {
        return _tempFolderName;
    }

    /// <remarks>Creates a random file name and adds the provided file extension</remarks>
    public string GenTempFileNameWithExtension(string extension)
    {
        if (!Directory.Exists(_tempFolderName))
            Directory.CreateDirectory(_tempFolderName);
        
        var tempFileName =  Guid.NewGuid().ToString("N");
        
        // Path.ChangeExtension accepts "json" or ".json" alike, giving <folder>\<32 hex
        // digits>.json.
        return Path.ChangeExtension(Path.Combine(_tempFolderName, tempFileName), extension);

    }

    public void RemoveTempFolderAndFiles()
    {
        try
        {
            Directory.Delete(_tempFolderName, true);
        }
        catch (Exception ex)
        {
            Log.Error("Error occurred while deleting temp folder: " + _tempFolderName + " Error :" + ex);
        }
    }
}
