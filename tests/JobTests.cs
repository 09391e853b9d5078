using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using News;
using Xunit;

// The code reads setting.dat and writes its folders under the working folder, which each test
// changes, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace News.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Makes a new empty working folder, holding copies of the named files beside the tests.
        /// </summary>
        private static void EnterNewFolder(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), "news-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files)
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            Directory.SetCurrentDirectory(folder);
        }

        [Fact]
        public void ReadSettingsResolvesTheServerAndRefusesWhatIsMissing()
        {
            CalverixNZB nzb = new CalverixNZB();
            IPAddress ip;
            int port, engines;
            string user, password;
            EnterNewFolder();
            Assert.False(nzb.ReadSettings(out ip, out port, out user, out password, out engines));

            File.WriteAllText("setting.dat", "localhost\n1234\nreader\nsecret\n3\n");
            Assert.True(nzb.ReadSettings(out ip, out port, out user, out password, out engines));
            Assert.Equal(IPAddress.Parse("127.0.0.1"), ip);
            Assert.Equal(1234, port);
            Assert.Equal("reader", user);
            Assert.Equal("secret", password);
            Assert.Equal(3, engines);

            File.WriteAllText("setting.dat", "localhost\n1234\n\nsecret\n3\n");
            Assert.False(nzb.ReadSettings(out ip, out port, out user, out password, out engines));
        }

        [Fact]
        public void ReadNZBWritesOneSegmentListAFile()
        {
            EnterNewFolder("sample.nzb");
            CalverixNZB nzb = new CalverixNZB();
            List<string> messages = new List<string>();
            nzb.MessageOutput += (source, message) => messages.Add(message);
            nzb.ReadNZB("sample.nzb");

            Assert.Equal(new[] { "Processed Vacation: notes.txt", "Processed Readme.txt" }, messages);
            Assert.Equal(2, Directory.GetFiles("Articles").Length);
            MessageFile file = new MessageFile(Path.Combine("Articles", "Vacation notes.txt.dat"));
            Assert.Equal("Vacation: notes.txt", file.GetSubject());
            Assert.Equal(3, file.GetSegmentCount());
            Assert.Equal(1, file.GetSegmentIndex(0));
            Assert.Equal("vacation.1@example.com", file.GetReference(0));
            Assert.Equal(2, new MessageFile(Path.Combine("Articles", "Readme.txt.dat")).GetSegmentCount());
        }

        [Fact]
        public void GetDataViewOfPartsSortsBySubjectThenPart()
        {
            EnterNewFolder();
            new MessageFile("p", "d", "B", new List<Segment> { new Segment { SegmentIndex = 2, SegmentReference = "b2@x" }, new Segment { SegmentIndex = 1, SegmentReference = "b1@x" } }).SaveToFile(Parameters.ArticlesDirectory + "b.dat");
            new MessageFile("p", "d", "A", new List<Segment> { new Segment { SegmentIndex = 1, SegmentReference = "a1@x" } }).SaveToFile(Parameters.ArticlesDirectory + "a.dat");

            List<CalverixNZB.MessagePart> parts = new CalverixNZB().GetDataViewOfParts(new[] { Parameters.ArticlesDirectory + "b.dat", Parameters.ArticlesDirectory + "a.dat" });
            Assert.Equal(new[] { "a 1 a1@x", "b 1 b1@x", "b 2 b2@x" }, parts.Select(p => p.File + " " + p.Part + " " + p.MessageID));
        }

        [Fact]
        public void DownloadStoresEachPostedSegmentOnce()
        {
            EnterNewFolder("setting.dat", "sample.nzb");
            CalverixNZB nzb = new CalverixNZB();
            List<string> downloaded = new List<string>();
            List<string> engineMessages = new List<string>();
            AutoResetEvent shutDown = new AutoResetEvent(false);
            nzb.NewFileDownloaded += file => downloaded.Add(file);
            nzb.NewEngineDisplayMessage += (engineID, file, message) => engineMessages.Add(engineID + " " + file + " " + message);
            nzb.NewStatusBarDisplayMessage += message => { if (message.EndsWith(" Shut Down")) shutDown.Set(); };
            nzb.SetUpDisplayDelta(10);
            IPAddress ip;
            int port, engines;
            string user, password;
            Assert.True(nzb.ReadSettings(out ip, out port, out user, out password, out engines));
            nzb.ReadNZB("sample.nzb");
            string[] files = Directory.GetFiles(Parameters.ArticlesDirectory);

            nzb.Download(files, ip, port, user, password, 1);
            Assert.True(shutDown.WaitOne(60000));
            string[] posted = { "Readme.txt0000000001", "Readme.txt0000000002", "Vacation notes.txt0000000001", "Vacation notes.txt0000000003" };
            Assert.Equal(posted, downloaded);
            Assert.Contains("10 Vacation notes.txt0000000002 Not Found", engineMessages);
            Assert.All(engineMessages, message => Assert.StartsWith("10 ", message));
            Assert.Equal(posted.Select(name => name + ".dat"), Directory.GetFiles("Segments").Select(Path.GetFileName).OrderBy(name => name));
            string stored = File.ReadAllText(Path.Combine("Segments", "Vacation notes.txt0000000003.dat"));
            Assert.StartsWith("Path: ", stored);
            Assert.EndsWith("\r\n\r\nThis is vacation.3.\r\n.A line that begins with a dot.\r\n.\r\n", stored);

            downloaded.Clear();
            nzb.Download(files, ip, port, user, password, 1);
            Assert.True(shutDown.WaitOne(60000));
            Assert.Empty(downloaded);
        }

        [Fact]
        public void CleanUndoesDotStuffing()
        {
            byte[] dirty = Encoding.ASCII.GetBytes("220 0 <a@x> article\r\n\r\n..one\r\n...two\r\nthree..\r\n.\r\n");
            Assert.Equal("220 0 <a@x> article\r\n\r\n.one\r\n..two\r\nthree..\r\n.\r\n", Encoding.ASCII.GetString(Engine.Clean(dirty, dirty.Length)));
        }

        [Fact]
        public void EngineReportsConnectionErrorAndAccessDenied()
        {
            // A server that refuses the password with 502.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint endPoint = (IPEndPoint)listener.LocalEndpoint;
            ManualResetEvent denied = new ManualResetEvent(false);
            Engine engine = new Engine(0, endPoint, "reader", "wrong");
            engine.AccessDenied += sender => denied.Set();
            engine.Connect();
            using (Socket server = listener.AcceptSocket())
            {
                byte[] command = new byte[100];
                server.Send(Encoding.ASCII.GetBytes("200 ready\r\n"));
                server.Receive(command);
                server.Send(Encoding.ASCII.GetBytes("381 Enter password\r\n"));
                server.Receive(command);
                server.Send(Encoding.ASCII.GetBytes("502 Access denied\r\n"));
                Assert.True(denied.WaitOne(10000));
            }
            listener.Stop();

            // Nobody listens there now.
            string error = null;
            engine = new Engine(0, endPoint, "reader", "wrong");
            engine.ConnectionError += (sender, message) => error = message;
            engine.Connect();
            Assert.NotNull(error);
        }
    }
}
