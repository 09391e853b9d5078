/*
 * Runs one download from the command line: Main hooks console writers onto the component's events,
 * reads the server settings, turns the NZB named in args[0] into segment lists and starts the
 * download. It returns 1 when the settings can't be used. Otherwise the main thread blocks until a
 * status message ending in " Shut Down" sets the event, and then returns 0.
 */
using System;
using System.IO;
using System.Threading;
using News;

namespace Example
{
    /// <summary>
    /// Reads setting.dat, imports the NZB named on the command line and downloads its segments,
    /// writing what the component reports to the console.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ManualResetEvent over = new ManualResetEvent(false);
            CalverixNZB nzb = new CalverixNZB();
            nzb.MessageOutput += (source, message) => Console.WriteLine(message);
            nzb.NewStatusBarDisplayMessage += message =>
            {
                Console.WriteLine(message);
                if (message.EndsWith(" Shut Down"))
                    over.Set();
            };
            nzb.NewEngineDisplayMessage += (engineID, file, message) => Console.WriteLine("Engine " + engineID + ": " + file + " " + message);
            nzb.NewFileDownloaded += file => Console.WriteLine("Downloaded " + file);

            System.Net.IPAddress ipAddress;
            int tcpPort, engineCount;
            string userName, password;
            if (!nzb.ReadSettings(out ipAddress, out tcpPort, out userName, out password, out engineCount))
            {
                Console.WriteLine("setting.dat is missing, its server name does not resolve, or its user name or password is empty.");
                return 1;
            }
            nzb.ReadNZB(args[0]);
            // Every file in the Articles folder is passed, so the lists that ReadNZB just wrote go
            // in along with any that earlier runs left there.
            nzb.Download(Directory.GetFiles(Parameters.ArticlesDirectory), ipAddress, tcpPort, userName, password, engineCount);
            over.WaitOne();
            return 0;
        }
    }
}
