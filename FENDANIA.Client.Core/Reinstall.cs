using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace FENDANIA.Client.Core
{
  /// <summary>
  /// Install files of a new release, kept in the folder Reinstall of the local application data.
  /// </summary>
  public static class Reinstall
  {
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reinstall");

    /// <summary>
    /// Writes every item of the list: the key is the file name, the value the file's text.
    /// </summary>
    public static bool SaveInstallFiles(ParamList files)
    {
      Directory.CreateDirectory(Folder);
      foreach (DictionaryEntry file in files)
        File.WriteAllText(Path.Combine(Folder, file.Key.ToString()), file.Value.ToString());
      return true;
    }

    /// <summary>
    /// Starts the script with sh in the Reinstall folder; true when the process started.
    /// </summary>
    public static bool RunPrepareScript(string scriptFile)
    {
      using (var process = Process.Start(new ProcessStartInfo("sh", scriptFile) { WorkingDirectory = Folder, UseShellExecute = false }))
        return process != null;
    }
  }
}
