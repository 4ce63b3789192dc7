// Stand-in for the device's share sheet of Xamarin.Essentials (Share.RequestAsync): the NuGet
// package's netstandard part only throws and its working part is Android's. It writes the shared
// title and text to standard output.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class ShareTextRequest
    {
        public string Title { get; set; }
        public string Text { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            Console.Out.WriteLine("Share: " + request.Title + "\n" + request.Text);
            return Task.CompletedTask;
        }
    }
}
