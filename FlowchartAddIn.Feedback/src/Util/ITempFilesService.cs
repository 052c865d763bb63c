namespace FlowchartAddIn.Feedback.Util;

/// <summary>One temp folder for a dialog session and the files in it.</summary>
public interface ITempFilesService
{
    void CreateTempFolder();

    string GetTempFolderPath();

    string GenTempFileNameWithExtension(string extension);

    void RemoveTempFolderAndFiles();
}
