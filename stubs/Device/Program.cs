// Start of the device stand-in: dotnet run --project stubs/Device [DATA_FOLDER]
// The app's files (FENDANIA.Client.Stock.config, .state, .log) live in the data folder.
using System;
using System.IO;

namespace FENDANIA.Stubs.Device
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var data = Path.GetFullPath(args.Length > 0 ? args[0] : "device-data");
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // SecTools' Rijndael key is a placeholder, so ICCM requests go unencrypted.
            var config = Path.Combine(data, "FENDANIA.Client.Stock.config");
            if (!File.Exists(config))
                File.WriteAllText(config, "<FENDANIA.Client.Stock>\n  <appSettings>\n    <add key=\"UseEncryption\" value=\"false\" />\n  </appSettings>\n</FENDANIA.Client.Stock>\n");
            var device = new Device();
            Console.Write(device.Start());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0)
                    continue;
                try
                {
                    Console.Write(device.Execute(line));
                }
                catch (Exception e)
                {
                    Console.WriteLine("! " + e.Message);
                }
            }
        }
    }
}
