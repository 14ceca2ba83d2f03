using System;
using VDownloader.Proxy.Extension;

namespace VDownloader
{
    /// <summary>
    /// Captures the machine's HTTP traffic and saves the videos it sees into the cache folder
    /// named by the first argument.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(new CacheManager(args.Length > 0 ? args[0] : "cache"));
            listener.BeginListening();
            Console.WriteLine("Listening on {0} adapters; press Enter to stop.", listener.DeviceListened);
            Console.ReadLine();
            listener.StopListening();
        }
    }
}
