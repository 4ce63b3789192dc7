// Stand-in for App Center (Microsoft.AppCenter, .Analytics, .Crashes), which NuGet does not serve
// here: nothing is sent anywhere; events are written to standard error.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// App Center's Start configures the SDK and starts the given services; here nothing
        /// starts, and the secret is ignored.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            Console.Error.WriteLine("AppCenter: started " + string.Join(", ", services.Select(s => s.Name)));
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            Console.Error.WriteLine("AppCenter event " + name + (properties == null ? "" : ": " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value))));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class ErrorReport
    {
    }

    public class ErrorAttachmentLog
    {
        public string Text { get; private set; }
        public string FileName { get; private set; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
        {
            return new ErrorAttachmentLog { Text = text, FileName = fileName };
        }
    }

    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public static class Crashes
    {
        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }
    }
}
