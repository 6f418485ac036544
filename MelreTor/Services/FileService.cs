namespace MelreTor.Services;

/// <summary>
/// Service for handling file operations.
/// </summary>
public class FileService
{
    /// <summary>
    /// Opens a file in the appropriate program based on its extension
    /// </summary>
    /// <param name="path">Path to file to open</param>
    public static void Openfile(string path)
    {
        // This opens files using the default file association
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = path,
            WorkingDirectory = System.IO.Path.GetDirectoryName(path),
            UseShellExecute = true
        });
    }
}
