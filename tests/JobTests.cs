/*
 * Exercises CalverixNZB and Engine from the outside. Tests that touch files run in a new temporary
 * working folder. Protocol tests play the NNTP server by hand on a loopback TcpListener, sending
 * reply lines and checking the exact command text the engine sends. The checks cover settings, NZB
 * import, part sorting, a full download from the server that setting.dat names, dot-unstuffing,
 * login failures, greetings, queued requests and timeouts.
 */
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
            // The GUID makes each folder new, so Articles and Segments contents from one test
            // never show up in another.
            string folder = Path.Combine(Path.GetTempPath(), "news-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in files)
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            // Parameters builds its folders from relative names, so after this call Articles,
            // Segments and setting.dat all resolve inside the new folder.
            Directory.SetCurrentDirectory(folder);
        }

        /// <summary>
        /// Waits up to ten seconds for what the engine sends next to the server's end.
        /// </summary>
        private static string Receive(Socket server)
        {
            byte[] data = new byte[1000];
            server.ReceiveTimeout = 10000;
            // One Receive returns whatever has arrived, up to 1000 bytes, so the exact-text
            // asserts expect each command to arrive whole. If nothing comes within ten seconds,
            // Receive throws and the test fails.
            return Encoding.ASCII.GetString(data, 0, server.Receive(data));
        }

        [Fact]
        public void ReadSettingsResolvesTheServerAndRefusesWhatIsMissing()
        {
            CalverixNZB nzb = new CalverixNZB();
            IPAddress ip;
            int port, engines;
            string user, password;
            EnterNewFolder();
            // The folder is empty, so there is no setting.dat to read.
            Assert.False(nzb.ReadSettings(out ip, out port, out user, out password, out engines));

            // The lines are server name, port, user name, password and engine count, in the order
            // of the out parameters.
            File.WriteAllText("setting.dat", "localhost\n1234\nreader\nsecret\n3\n");
            Assert.True(nzb.ReadSettings(out ip, out port, out user, out password, out engines));
            Assert.Equal(IPAddress.Parse("127.0.0.1"), ip);
            Assert.Equal(1234, port);
            Assert.Equal("reader", user);
            Assert.Equal("secret", password);
            Assert.Equal(3, engines);

            // The third line, the user name, is empty here, so the call fails even though the
            // server name resolves.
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
            // The colon of the subject is not in the file name: subject "Vacation: notes.txt" is
            // stored as "Vacation notes.txt.dat".
            MessageFile file = new MessageFile(Path.Combine("Articles", "Vacation notes.txt.dat"));
            Assert.Equal("Vacation: notes.txt", file.GetSubject());
            Assert.Equal(3, file.GetSegmentCount());
            Assert.Equal(1, file.GetSegmentIndex(0));
            // The message-id is stored without angle brackets.
            Assert.Equal("vacation.1@example.com", file.GetReference(0));
            Assert.Equal(2, new MessageFile(Path.Combine("Articles", "Readme.txt.dat")).GetSegmentCount());
        }

        [Fact]
        public void GetDataViewOfPartsSortsBySubjectThenPart()
        {
            EnterNewFolder();
            // Segment 2 is written before segment 1, and b.dat is passed before a.dat below, so
            // any order in the result comes from GetDataViewOfParts itself.
            new MessageFile("p", "d", "B", new List<Segment> { new Segment { SegmentIndex = 2, SegmentReference = "b2@x" }, new Segment { SegmentIndex = 1, SegmentReference = "b1@x" } }).SaveToFile(Parameters.ArticlesDirectory + "b.dat");
            new MessageFile("p", "d", "A", new List<Segment> { new Segment { SegmentIndex = 1, SegmentReference = "a1@x" } }).SaveToFile(Parameters.ArticlesDirectory + "a.dat");

            List<CalverixNZB.MessagePart> parts = new CalverixNZB().GetDataViewOfParts(new[] { Parameters.ArticlesDirectory + "b.dat", Parameters.ArticlesDirectory + "a.dat" });
            // File is the list's name without folder or ".dat", so a.dat gives "a". Part is the
            // segment number and MessageID the stored reference.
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
            // After this call the single engine reports as 10, which the asserts below check on
            // every engine message.
            nzb.SetUpDisplayDelta(10);
            IPAddress ip;
            int port, engines;
            string user, password;
            Assert.True(nzb.ReadSettings(out ip, out port, out user, out password, out engines));
            nzb.ReadNZB("sample.nzb");
            string[] files = Directory.GetFiles(Parameters.ArticlesDirectory);

            // Passing 1 here overrides the engine count read from setting.dat.
            nzb.Download(files, ip, port, user, password, 1);
            Assert.True(shutDown.WaitOne(60000));
            // A downloaded name is the file name plus the segment number padded to ten digits, so
            // Readme.txt segment 1 gives "Readme.txt0000000001". Vacation segment 2 is reported
            // Not Found instead, so it does not appear in this list.
            string[] posted = { "Readme.txt0000000001", "Readme.txt0000000002", "Vacation notes.txt0000000001", "Vacation notes.txt0000000003" };
            Assert.Equal(posted, downloaded);
            Assert.Contains("10 Vacation notes.txt0000000002 Not Found", engineMessages);
            Assert.All(engineMessages, message => Assert.StartsWith("10 ", message));
            // Each segment is stored as its name plus ".dat". The listing is sorted because
            // directory order is not fixed.
            Assert.Equal(posted.Select(name => name + ".dat"), Directory.GetFiles("Segments").Select(Path.GetFileName).OrderBy(name => name));
            string stored = File.ReadAllText(Path.Combine("Segments", "Vacation notes.txt0000000003.dat"));
            Assert.StartsWith("Path: ", stored);
            // The stored article keeps its headers, the body line that begins with a single dot
            // and the closing "." line.
            Assert.EndsWith("\r\n\r\nThis is vacation.3.\r\n.A line that begins with a dot.\r\n.\r\n", stored);

            downloaded.Clear();
            // The same lists are downloaded again; segments already stored raise no
            // NewFileDownloaded. The AutoResetEvent cleared itself on the first WaitOne, so this
            // wait needs a new shut-down message.
            nzb.Download(files, ip, port, user, password, 1);
            Assert.True(shutDown.WaitOne(60000));
            Assert.Empty(downloaded);
        }

        [Fact]
        public void CleanUndoesDotStuffing()
        {
            byte[] dirty = Encoding.ASCII.GetBytes("220 0 <a@x> article\r\n\r\n..one\r\n...two\r\nthree..\r\n.\r\n");
            // Only one leading dot comes off each line: "..one" becomes ".one" and "...two"
            // becomes "..two". "three.." keeps its dots because they are not at the start of a
            // line, and the status line and the closing "." stay unchanged.
            Assert.Equal("220 0 <a@x> article\r\n\r\n.one\r\n..two\r\nthree..\r\n.\r\n", Encoding.ASCII.GetString(Engine.Clean(dirty, dirty.Length)));
        }

        [Fact]
        public void EngineReportsConnectionErrorAndAccessDenied()
        {
            // Port 0 lets the system choose a free port, which is read back after Start.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint endPoint = (IPEndPoint)listener.LocalEndpoint;
            Engine engine;
            // A server that refuses the password, with either code.
            foreach (string refusal in new[] { "502 Access denied\r\n", "481 Authentication failed\r\n" })
            {
                ManualResetEvent denied = new ManualResetEvent(false);
                engine = new Engine(0, endPoint, "reader", "wrong");
                engine.AccessDenied += sender => denied.Set();
                engine.Connect();
                using (Socket server = listener.AcceptSocket())
                {
                    server.Send(Encoding.ASCII.GetBytes("200 ready\r\n"));
                    // After a 200 greeting the engine sends the user name, and it sends the
                    // password only after the 381 reply.
                    Assert.Equal("AUTHINFO USER reader\r\n", Receive(server));
                    server.Send(Encoding.ASCII.GetBytes("381 Enter password\r\n"));
                    Assert.Equal("AUTHINFO PASS wrong\r\n", Receive(server));
                    server.Send(Encoding.ASCII.GetBytes(refusal));
                    // Both 502 and 481 raise AccessDenied; the refusal text is passed so a failure
                    // names the case.
                    Assert.True(denied.WaitOne(10000), refusal);
                }
            }

            // A reply the engine cannot read, and a server that closes the connection.
            foreach (string reply in new[] { "20", "" })
            {
                ManualResetEvent broken = new ManualResetEvent(false);
                engine = new Engine(0, endPoint, "reader", "secret");
                engine.ConnectionError += (sender, message) => broken.Set();
                engine.Connect();
                using (Socket server = listener.AcceptSocket())
                {
                    // "20" is cut off before any full reply line, and "" followed by Close ends
                    // the connection; either case must raise ConnectionError.
                    server.Send(Encoding.ASCII.GetBytes(reply));
                    if (reply == "")
                        server.Close();
                    Assert.True(broken.WaitOne(10000), reply);
                }
            }
            // With the listener stopped, connections to this port are refused.
            listener.Stop();

            // Nobody listens there now.
            string error = null;
            engine = new Engine(0, endPoint, "reader", "wrong");
            engine.ConnectionError += (sender, message) => error = message;
            engine.Connect();
            // The check runs right after Connect without waiting, so the error for a refused
            // connection must be raised before Connect returns.
            Assert.NotNull(error);
        }

        [Fact]
        public void EngineStartsOnEitherGreetingAndNamesEachArticleItGets()
        {
            EnterNewFolder();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint endPoint = (IPEndPoint)listener.LocalEndpoint;
            // A greeting that allows no posting still starts the login.
            Engine engine = new Engine(0, endPoint, "reader", "secret");
            engine.Connect();
            using (Socket server = listener.AcceptSocket())
            {
                // A 201 greeting starts the login just as 200 does.
                server.Send(Encoding.ASCII.GetBytes("201 ready, no posting\r\n"));
                Assert.Equal("AUTHINFO USER reader\r\n", Receive(server));
            }
            engine.ShutDown();

            // With no user name the engine asks for its articles at once, and each event names
            // the article it is about, though both were queued before the first came.
            List<string> events = new List<string>();
            ManualResetEvent done = new ManualResetEvent(false);
            engine = new Engine(0, endPoint, "", "");
            engine.MessageBodyReceive += (sender, reference, file) => events.Add(reference + " " + file);
            engine.NoSuchArticle += (sender, reference, file) => { events.Add(reference + " " + file + " Not Found"); done.Set(); };
            // GetBody before Connect queues the requests. The second ARTICLE is sent only after
            // the first reply, and events give the reference without brackets: "<a@x>" is reported
            // as "a@x".
            engine.GetBody("<a@x>", "a");
            engine.GetBody("<b@x>", "b");
            engine.Connect();
            using (Socket server = listener.AcceptSocket())
            {
                server.Send(Encoding.ASCII.GetBytes("200 ready\r\n"));
                Assert.Equal("ARTICLE <a@x>\r\n", Receive(server));
                // A 220 line, a blank line, the body and a closing "." line make one complete
                // article.
                server.Send(Encoding.ASCII.GetBytes("220 0 <a@x> article\r\n\r\nA\r\n.\r\n"));
                Assert.Equal("ARTICLE <b@x>\r\n", Receive(server));
                // A 430 reply raises NoSuchArticle for the article then requested.
                server.Send(Encoding.ASCII.GetBytes("430 No such article\r\n"));
                Assert.True(done.WaitOne(10000));
            }
            listener.Stop();
            Assert.Equal(new[] { "a@x a", "b@x b Not Found" }, events);
        }

        [Fact]
        public void EngineTimesOutOnlyWhenTheServerIsSilent()
        {
            EnterNewFolder();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint endPoint = (IPEndPoint)listener.LocalEndpoint;
            // One engine waits for work longer than the timeout, then gets its answer at once.
            bool idleTimedOut = false;
            ManualResetEvent received = new ManualResetEvent(false);
            // This engine has no queued request while it waits.
            Engine idle = new Engine(0, endPoint, "", "");
            idle.TimeOut += sender => idleTimedOut = true;
            idle.MessageBodyReceive += (sender, reference, file) => received.Set();
            idle.Connect();
            Socket idleServer = listener.AcceptSocket();
            idleServer.Send(Encoding.ASCII.GetBytes("200 ready\r\n"));
            // The other never gets an answer.
            ManualResetEvent timedOut = new ManualResetEvent(false);
            // A different engine number lets the two engines be told apart.
            Engine silent = new Engine(1, endPoint, "", "");
            silent.TimeOut += sender => timedOut.Set();
            silent.GetBody("<b@x>", "b");
            silent.Connect();
            Socket silentServer = listener.AcceptSocket();
            silentServer.Send(Encoding.ASCII.GetBytes("200 ready\r\n"));
            Assert.Equal("ARTICLE <b@x>\r\n", Receive(silentServer));

            // Over 101 seconds the idle engine has nothing outstanding, while the silent one has
            // an unanswered ARTICLE.
            Thread.Sleep(101000);
            idle.GetBody("<a@x>", "a");
            Assert.Equal("ARTICLE <a@x>\r\n", Receive(idleServer));
            idleServer.Send(Encoding.ASCII.GetBytes("220 0 <a@x> article\r\n\r\nA\r\n.\r\n"));
            Assert.True(received.WaitOne(10000));
            Assert.False(idleTimedOut);
            // The ManualResetEvent stays set, so a timeout that fired during the sleep still makes
            // this wait succeed at once.
            Assert.True(timedOut.WaitOne(10000));
            idleServer.Close();
            silentServer.Close();
            listener.Stop();
        }
    }
}
