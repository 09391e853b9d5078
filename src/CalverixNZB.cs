/*
 * Turns NZB files into per-subject .dat files, then downloads their segments over several parallel
 * Engine connections. ReadNZB parses each file element into a MessageFile saved under
 * Parameters.ArticlesDirectory. Download rebuilds the shared messageParts list from such files,
 * creates and connects the engines, and from then on the engine event handlers drive the work.
 * Each Authorized, body-received or no-such-article event calls DownloadRoutine, which takes the
 * next part from messageParts under a lock, or shuts the engine down once the list is empty.
 * Display events forward text to subscribers, with engine ids shifted by delta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.IO;
using System.Text;

namespace News
{
    public class CalverixNZB : System.ComponentModel.Component
    {
        #region Attributes
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Added to every engine id passed to NewEngineDisplayMessage, so several instances can
        /// share one display; 0 leaves ids unchanged.
        /// </summary>
        private int delta = 0;
        /// <summary>
        /// Shared work queue of segments still to fetch, replaced by GetDataViewOfParts; engine
        /// callbacks read and remove entries while holding Monitor on this list object.
        /// </summary>
        private List<MessagePart> messageParts;
        /// <summary>
        /// A position in this list is the engine id used in display and status messages.
        /// </summary>
        private List<Engine> engines;
        #endregion Attributes

        #region Delegates
        public delegate void EngineDisplayMessage(int engineID, string file, string message);
        public delegate void FileDownloaded(string file);
        public delegate void StatusBarDisplayMessage(string message);
        public delegate void StringFunction(CalverixNZB source, string message);
        #endregion Delegates

        #region Constructors
        public CalverixNZB()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adding to the container lets the container dispose this component along with its other
        /// members.
        /// </summary>
        public CalverixNZB(System.ComponentModel.IContainer container)
        {
            container.Add(this);
            InitializeComponent();
        }
        #endregion Constructors
        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Dispose
        #region Component Designer generated code

        /// <summary>
        /// This method is required for Windows Forms designer support.
        /// Do not change the method contents inside the source code editor. The Forms designer might
        /// not be able to load this method if it was changed manually.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion Component Designer generated code

        /// <summary>
        /// Reads setting.dat in this fixed order through Tools: server name, port, user name,
        /// password and engine count. Returns false if the file is absent, if DNS lookup throws, or
        /// if the user name or password is empty. The out values are preset first so they hold
        /// defaults on every early return.
        /// </summary>
        public bool ReadSettings(out System.Net.IPAddress ipAddress, out int tcpPort, out string userName, out string password, out int engineCount)
        {
            ipAddress = System.Net.IPAddress.Loopback;
            tcpPort = 0;
            userName = "";
            password = "";
            engineCount = 0;
            
            if (File.Exists("setting.dat"))
            {
                FileStream fstream = File.Open("setting.dat", FileMode.Open, FileAccess.Read);
                string serverName = Tools.ReadString(fstream);
                try
                {
                    // The first IPv4 address in the DNS answer is used and IPv6 entries are
                    // skipped; if there is none, ipAddress keeps the loopback default.
                    System.Net.IPHostEntry host = System.Net.Dns.GetHostEntry(serverName);
                    foreach (System.Net.IPAddress ip in host.AddressList)
                    {
                        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ipAddress = ip;
                            break;
                        }
                    }
                    if (ipAddress == null)
                    {
                        fstream.Close();
                        return false;
                    }
                }
                catch
                {
                    fstream.Close();
                    return false;
                }
                // The port is read from the stream position just after the server name, so the
                // field order must match the writer.
                tcpPort = Tools.ReadInteger(fstream);
                userName = Tools.ReadString(fstream);
                if (userName.Length == 0)
                    return false;
                password = Tools.ReadString(fstream);
                if (password.Length == 0)
                    return false;
                engineCount = Tools.ReadInteger(fstream);
                fstream.Close();
                return true;
            }
            else
            {
                return false;
            }
        }

        #region MessageOutput Event
        public event StringFunction MessageOutput;
        public void OnMessageOutput(string message)
        {
            if (MessageOutput != null)
            {
                MessageOutput(this, message);
            }
        }
        #endregion Events
        public void ReadNZB(string fileName)
        {
            string fileContents = ReadFromFile(fileName);
            int xmlStart = fileContents.IndexOf("<file");
            int xmlEnd = fileContents.LastIndexOf("</file");
            // Searching from the start of the last closing tag finds its '>', and adding 1 keeps
            // that character inside the substring.
            xmlEnd = fileContents.IndexOf(">", xmlEnd) + 1;
            fileContents = "<nzb>" + fileContents.Substring(xmlStart, xmlEnd - xmlStart) + "</nzb>";
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(fileContents);
            XmlNode xNode = xDoc["nzb"];
            foreach(XmlNode node in xNode.ChildNodes)
            {
                if (node.Name == "file")
                {
                    AddFileToDatabase(node);
                }
            }
        }
        /// <summary>
        /// Returns the whole file as one string, with the encoding picked by StreamReader.
        /// </summary>
        public string ReadFromFile(string fileName)
        {
            FileStream fstream = File.Open(fileName, FileMode.Open, FileAccess.Read);
            StreamReader sReader = new StreamReader(fstream);
            string fileContent = sReader.ReadToEnd();
            sReader.Close();
            fstream.Close();
            return fileContent;
        }
        /// <summary>
        /// Builds the target name from the subject with the characters \ / : * ? &lt; &gt; | and "
        /// removed. Collects segments whose numbers are distinct, with the first occurrence
        /// winning: numbers 1, 2, 2, 3 give three segments, and number 2 keeps the text of its
        /// first element. The result is saved as a MessageFile.
        /// </summary>
        private void AddFileToDatabase(XmlNode xnode)
        {
            string poster = xnode.Attributes["poster"].Value;
            string date = xnode.Attributes["date"].Value;
            string subject = xnode.Attributes["subject"].Value;
            string fileName = Parameters.ArticlesDirectory + subject.Replace(@"\", "").Replace("/", "").Replace(":", "").Replace("*", "").Replace("?", "").Replace("<", "").Replace(">", "").Replace("|", "").Replace("\"", "") + ".dat";
            // The 245-character limit includes the directory prefix and ".dat"; longer paths get a
            // random 10-letter name instead.
            if (fileName.Length > 245)
                fileName = Parameters.ArticlesDirectory + GetFileName() + ".dat";
            XmlNodeList xList = xnode.SelectNodes("segments/segment");
            List<Segment> segmentList = new List<Segment>();
            // Duplicate detection scans the list so far for each segment, so the work grows with
            // the square of the segment count.
            for (int i = 0; i < xList.Count; i++)
            {
                // int.Parse throws if the number attribute is missing or not an integer, which
                // ends the whole ReadNZB call.
                int number = int.Parse(xList[i].Attributes["number"].Value);
                bool isNew = true;
                foreach (Segment seg in segmentList)
                {
                    if (seg.SegmentIndex == number)
                        isNew = false;
                }
                if (isNew)
                {
                    Segment segment = new Segment();
                    segment.SegmentIndex = number;
                    segment.SegmentReference = xList[i].InnerText;
                    segmentList.Add(segment);
                }
            }
            OnMessageOutput("Processed " + subject);
            MessageFile mFile = new MessageFile(poster, date, subject, segmentList);
            mFile.SaveToFile(fileName);
            // Blocks the calling thread for 100 ms after each file element is saved.
            Thread.Sleep(100);
        }
        /// <summary>
        /// Returns a random 10-character string created with upper case characters.
        /// </summary>
        public string GetFileName()
        {
            StringBuilder sBuilder = new StringBuilder();
            Random rand = new Random(); 
            char ltr;
            for(int i = 0;i<10;i++)
            {
                // NextDouble is in [0,1), so 26 times it plus 65 floors to 65–90, the codes of
                // 'A'–'Z'; for example 0.5 gives 78, which is 'N'.
                ltr = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * rand.NextDouble() + 65)));
                sBuilder.Append(ltr);
            }
            return sBuilder.ToString();
        }
        #region StatusBarNewDisplayMessage Event
        public event StatusBarDisplayMessage NewStatusBarDisplayMessage;
        public void OnStatusBarNewDisplayMessage(string message)
        {
            if (NewStatusBarDisplayMessage != null)
                NewStatusBarDisplayMessage(message);
        }
        #endregion StatusBarNewDisplayMessage Event
        #region EngineNewDisplayMessage Event
        public event EngineDisplayMessage NewEngineDisplayMessage;
        public void OnNewEngineDisplayMessage(int engineID, string file, string message)
        {
            // With delta 4, engine 2 is reported as 6.
            if (NewEngineDisplayMessage != null)
                NewEngineDisplayMessage(engineID + this.delta, file, message);
        }
        #endregion EngineNewDisplayMessage Event
        #region FileDownoladed Event
        public event FileDownloaded NewFileDownloaded;
        public void OnNewFileDownloaded(string file)
        {
            if (NewFileDownloaded != null)
                NewFileDownloaded(file);
        }
        #endregion FileDownoladed Event

        public void SetUpDisplayDelta(int delta)
        {
            this.delta = delta;
        }

        /// <summary>
        /// The parts list is built before the engines connect, because the engine handlers read
        /// messageParts. The status message for engine i comes after its Connect call.
        /// </summary>
        public void Download(string[] files, System.Net.IPAddress ipAdd, int tcpPort, string userName, string password, int engineCount)
        {
            GetDataViewOfParts(files);
            SetUpEngines(engineCount, ipAdd, tcpPort, userName, password);
            for (int i = 0; i < engines.Count; i++)
            {
                engines[i].Connect();
                OnStatusBarNewDisplayMessage("Creating Engine " + i.ToString());
            }
        }

        /// <summary>
        /// Creates one MessagePart per segment of each listed MessageFile, all with status 0. Sorts
        /// them by subject and then by part number, and stores the result as the new shared
        /// messageParts, replacing any earlier list.
        /// </summary>
        public List<MessagePart> GetDataViewOfParts(string[] files)
        {
            List<MessagePart> messageList = new List<MessagePart>();
            List<MessagePart> temp = new List<MessagePart>();
            MessageFile file;
            foreach (string fle in files)
            {
                file = new MessageFile(fle);
                for (int i = 0; i < file.GetSegmentCount(); i++)
                {
                    MessagePart part = new MessagePart();
                    // This is the file name without its directory or last extension, e.g.
                    // "Articles/Movie.part1.dat" gives "Movie.part1".
                    part.File = Path.GetFileNameWithoutExtension(fle);
                    part.Part = file.GetSegmentIndex(i);
                    part.MessageID = file.GetReference(i);
                    part.Subject = file.GetSubject();
                    part.DownloadStatus = 0;
                    messageList.Add(part);
                }
            }
            // Sort List messageList by subject then by part number
            var mySortedList = messageList.OrderBy(mp => mp.Subject ).ThenBy(mp => mp.Part);
            foreach (MessagePart iPart in mySortedList)
            {
                temp.Add(iPart);
            }
            messageParts = temp;
            return messageParts;
        }
        /// <summary>
        /// Every engine gets its own index and the same endpoint and credentials. The body-received
        /// and time-out handlers are attached later, in eng_Authorized. Calling this again replaces
        /// the engines list, so ids restart at 0.
        /// </summary>
        public List<Engine> SetUpEngines(int engineCount, System.Net.IPAddress ipAdd, int TCPPort, string userName, string password)
        {
            engines = new List<Engine>();
            for (int i = 0; i < engineCount; i++)
            {
                Engine eng = new Engine(i, new System.Net.IPEndPoint(ipAdd, TCPPort), userName, password);
                engines.Add(eng);
                eng.Authorized += new Engine.AuthorizedDelegate(eng_Authorized);
                eng.MessageBodyBeingReceived += new Engine.MessageBodyBeingReceivedDelegate(eng_MessageBodyBeingReceived);
                eng.NoSuchArticle += new Engine.MessageBodyInfoDelegate(eng_NoSuchArticle);
            }
            return engines;
        }

        private void eng_NoSuchArticle(Engine sender, string articleReference, string file)
        {
            // IndexOf finds the engine's position in the list.
            int engID = engines.IndexOf(sender);
            OnNewEngineDisplayMessage(engID, file, "Not Found");
            // Single needs exactly one part with this MessageID and throws if there is none or
            // more than one.
            MessagePart mp = messageParts.Where(part => part.MessageID == articleReference).Single();
            Monitor.Enter(messageParts);
            messageParts.Remove(mp);
            Monitor.Exit(messageParts);
            // The missing part is removed before the engine is asked to fetch the next one.
            DownloadRoutine(sender);
        }

        void eng_MessageBodyBeingReceived(Engine sender, string file, int bytes)
        {
            int engID = engines.IndexOf(sender);
            // Progress message per engine, not used to change any state.
            OnNewEngineDisplayMessage(engID, file, bytes.ToString() + " bytes downloaded so far");
        }

        void eng_Authorized(Engine sender)
        {
            OnStatusBarNewDisplayMessage("Engine " + sender.GetIndexInArray().ToString() + " Authorized");
            // Completion and time-out handlers are attached only after authorization, and the
            // first request follows right away.
            sender.MessageBodyReceive += new Engine.MessageBodyInfoDelegate(sender_MessageBodyReceive);
            sender.TimeOut += new Engine.TimeOutDelegate(sender_TimeOut);
            DownloadRoutine(sender);
        }
        /// <summary>
        /// If a part is handed out, the engine fetches it. If none is handed out and the list is
        /// empty, the engine shuts down. If parts remain but all were requested within the last 4
        /// minutes, nothing is called and the engine waits until one of its events brings it back
        /// here.
        /// </summary>
        private void DownloadRoutine(Engine sender)
        {
            string messageID = "";
            string segmentFileName = "";
            bool fullyDownloaded = false;
            if (GetMessageToDownload(ref messageID, ref segmentFileName, ref fullyDownloaded))
            {
                sender.GetBody(messageID, segmentFileName);
            }
            else if (fullyDownloaded)
            {
                OnStatusBarNewDisplayMessage("Engine " + engines.IndexOf(sender).ToString() + " Shut Down");
                sender.ShutDown();
            }
        }

        /// <summary>
        /// Because this is a struct, messageParts[i] returns a copy. Changes must be written back
        /// through the indexer, as GetMessageToDownload does. DownloadStatus 0 means not yet
        /// requested and 1 means requested.
        /// </summary>
        public struct MessagePart
        {
            private string file;
            private int part;
            private string messageID;
            private string subject;
            private int downloadStatus;
            private DateTime downloadTime;
            private int downloadAttempts;
            public string File
            {
                get { return file; }
                set { file = value; }
            }
            public int Part
            {
                get { return part; }
                set { part = value; }
            }
            public string MessageID
            {
                get { return messageID; }
                set { messageID = value; }
            }
            public string Subject
            {
                get { return subject; }
                set { subject = value; }
            }
            public int DownloadStatus
            {
                get { return downloadStatus; }
                set { downloadStatus = value; }
            }
            public DateTime StatusTime
            {
                get { return downloadTime; }
                set { downloadTime = value; }
            }
            public int DownloadAttempts
            {
                get { return downloadAttempts; }
                set { downloadAttempts = value; }
            }
        }
        /// <summary>
        /// Holding the list lock, it removes parts whose segment file already exists. It then hands
        /// out the first part not yet requested. Otherwise it takes over a part requested more than
        /// 4 minutes ago that has had fewer than 5 attempts, or removes that part if it has had 5.
        /// The outer loop makes at most two passes, and fullyDownloaded is set only when the list
        /// ends up empty.
        /// </summary>
        private bool GetMessageToDownload(ref string messageID, ref string segmentFileName, ref bool fullyDownloaded)
        {
            bool foundMessage = false;
            int trcounter = 0;
            Monitor.Enter(messageParts);
            while (!foundMessage && trcounter < 2)
            {
                for (int i = 0; i < messageParts.Count; i++)
                {
                    MessagePart mp = messageParts[i];
                    // The segment file name is File plus the part number padded to 10 digits:
                    // "Movie" with part 7 gives "Movie0000000007.dat".
                    if (File.Exists(Parameters.SegmentsDirectory + mp.File + mp.Part.ToString().PadLeft(10, '0') + ".dat"))
                    {
                        // Decrementing i makes the next iteration read the element that moved into
                        // this slot.
                        messageParts.RemoveAt(i--);
                    }
                    else
                    {
                        if (mp.DownloadStatus == 0)
                        {
                            // No one has handled this one as of yet. So we can assing it to this download routine.
                            segmentFileName = mp.File + mp.Part.ToString().PadLeft(10, '0');
                            // The stored reference is wrapped in angle brackets before it goes to
                            // Engine.GetBody.
                            messageID = "<" + mp.MessageID + ">";
                            mp.DownloadStatus = 1;
                            mp.StatusTime = DateTime.Now;
                            mp.DownloadAttempts += 1;
                            messageParts[i] = mp;
                            foundMessage = true;
                            break;
                        }
                        else if (mp.DownloadStatus == 1)
                        {
                            // Somebody else is handling this one. However, he may have timed out
                            // So if more than 4 minutes have elapsed since it was requested, hand it over to this routine.
                            // But, if it has been requested 5 times or more,
                            // It might be missing there. So don't even bother
                            if (DateTime.Now.Subtract(mp.StatusTime).TotalMinutes > 4)
                            {
                                // The first request counts as attempt 1, so a part can be taken
                                // over at attempts 1–4; on the first timed-out check with 5
                                // attempts it is dropped without another request.
                                if (mp.DownloadAttempts < 5)
                                {
                                    segmentFileName = mp.File + mp.Part.ToString().PadLeft(10, '0');
                                    messageID = "<" + mp.MessageID + ">";
                                    mp.DownloadStatus = 1;
                                    mp.StatusTime = DateTime.Now;
                                    mp.DownloadAttempts += 1;
                                    messageParts[i] = mp;
                                    foundMessage = true;
                                    break;
                                }
                                else
                                {
                                    messageParts.Remove(mp);
                                }
                            }
                        }
                    }
                }
                // The second pass sees the list after the removals made in the first.
                trcounter++;
            }
            if (messageParts.Count == 0)
                fullyDownloaded = true;
            Monitor.Exit(messageParts);
            return foundMessage;
        }
        /// <summary>
        /// Time-outs trigger no action here; a stalled part is only handed out again through the
        /// 4-minute rule in GetMessageToDownload.
        /// </summary>
        private void sender_TimeOut(Engine sender)
        {
        }
        /// <summary>
        /// The finished part is not removed here; GetMessageToDownload drops it on a later scan
        /// once its segment file exists. The next request is issued after the three notifications.
        /// </summary>
        void sender_MessageBodyReceive(Engine sender, string articleReference, string file)
        {
            OnNewFileDownloaded(file);
            OnStatusBarNewDisplayMessage(file + " Downloaded");
            int engID = engines.IndexOf(sender);
            OnNewEngineDisplayMessage(engID, file, "Completed");
            DownloadRoutine(sender);
        }
    }
}
