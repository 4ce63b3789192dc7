using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace FENDANIA.Tests
{
    /// <summary>
    /// Points the application data folder (LocalApplicationData, read from XDG_DATA_HOME) at a
    /// temporary folder before any test runs.
    /// </summary>
    public static class TestData
    {
        public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "fendania-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }
    }
}
