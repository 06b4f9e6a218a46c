using Microsoft.Owin.Hosting;
using SELRIVEX.Communication;
using System;
using System.IO;
using System.Threading;

namespace mScope.Web
{
    public class Program
    {
        static void Main(string[] args)
        {
            // index.html, the report banner and the database live in the program's folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            string url = DefaultConfig.GetConfigValue("mScope.UrlREST");
            using (WebApp.Start(url, app => new App().Configuration(app)))
            {
                Console.WriteLine($"mScope listening on {url}");
                // Sleeps forever so the using block never ends and the web host keeps serving
                // requests.
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
