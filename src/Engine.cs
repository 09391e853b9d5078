/*
 * Runs one NNTP client connection over a TCP socket, logging in and then downloading articles into
 * files. Callers queue text commands through GetBody or SendRawCommand. A dispatcher thread takes
 * server replies off a queue of received chunks, advances a login and download state machine, and
 * takes the next queued command only when the server is ready for it. A read thread feeds chunks
 * in and a write thread sends the dispatcher's answers out, while a fourth thread started by the
 * constructor turns error codes posted by the others into ConnectionError and TimeOut events. All
 * loops poll every 100 ms and the socket-bound ones stop once active is false, so Connect starts a
 * session and ShutDown ends it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;

namespace News
{
    /// <summary>
    /// Events are raised on the engine's own background threads (read, dispatch or exception
    /// thread), not on the thread that called Connect.
    /// </summary>
    public class Engine : IDisposable
    {
        public delegate void AccessDeniedDelegate(Engine sender);
        public delegate void AuthorizedDelegate(Engine sender);
        public delegate void ConnectionErrorDelegate(Engine sender, string message);
        public delegate void MessageBodyBeingReceivedDelegate(Engine sender, string fileName, int bytes);
        public delegate void MessageBodyInfoDelegate(Engine sender, string articleReference, string fileName);
        public delegate void TimeOutDelegate(Engine sender);
        private IPEndPoint remotehost;
        /// <summary>
        /// Raw chunks exactly as each Receive call returned them, in arrival order.
        /// </summary>
        private Queue inMessages;
        /// <summary>
        /// One entry per handled reply, holding the answer to send; the entry may be empty.
        /// </summary>
        private Queue outMessages;
        /// <summary>
        /// Created once, so commands queued before Connect or across reconnects survive, until
        /// OnConnectionError clears them.
        /// </summary>
        private Queue operations = Queue.Synchronized(new Queue());
        /// <summary>
        /// CONERR and TIMEOUT codes posted by worker threads for ExceptionHandle to turn into
        /// events.
        /// </summary>
        private Queue exceptions = Queue.Synchronized(new Queue());

        private int indexInArray;
        private State state;

        private string lastCommand;
        private Thread ReadInstance;
        private Thread WriteInstance;
        private Thread DispatchInstance;
        private Thread ExceptionInstance;
        /// <summary>
        /// Time of the last handled reply or the last command taken by Operation; 100 seconds past
        /// it the dispatcher posts TIMEOUT.
        /// </summary>
        private DateTime lastRead;
        /// <summary>
        /// Holds the article being received, starting with its status line; fileIndex counts the
        /// bytes used.
        /// </summary>
        private byte[] fileData;
        /// <summary>
        /// Loop flag for the read, write and dispatch threads; cleared on connection error, timeout
        /// and shutdown.
        /// </summary>
        private bool active = true;
        /// <summary>
        /// Set only by ShutDown, it keeps OnConnectionError from raising ConnectionError for the
        /// socket errors that closing the socket causes.
        /// </summary>
        private bool shutdown = false;
        private Socket s;

        private string userName = "";
        private string password = "";
        private string downloadToFileName = "";
        private string articleReference = "";
        /// <summary>
        /// Milliseconds slept before each ARTICLE command; nothing here changes it from 0.
        /// </summary>
        private int forcedDelay = 0;
        private int fileIndex = 0;
        public event AuthorizedDelegate Authorized;
        protected virtual void OnAuthorized()
        {
            if (Authorized != null)
                Authorized(this);
        }

        public event TimeOutDelegate TimeOut;
        /// <summary>
        /// Runs on the exception thread after active is cleared; the socket is shut down only if it
        /// still reports a connection.
        /// </summary>
        protected virtual void OnTimeOut()
        {
            DebugOutput.WriteEvent("Timeout");
            if (s.Connected)
            {
                s.Shutdown(SocketShutdown.Both);
                s.Close();
                DebugOutput.WriteEvent("Socket Shutdown");
            }
            if (TimeOut != null)
                TimeOut(this);
        }

        public event ConnectionErrorDelegate ConnectionError;
        /// <summary>
        /// Can run on the read thread (zero-byte receive) or the exception thread. Clearing
        /// operations drops every command not yet sent, and clearing active makes the worker loops
        /// exit.
        /// </summary>
        protected virtual void OnConnectionError(string message)
        {
            DebugOutput.WriteEvent("Connection Error");
            operations.Clear();
            active = false;
            s.Close();
            if (!shutdown)
            {
                if (ConnectionError != null)
                    ConnectionError(this, message);
            }
        }
        public event AccessDeniedDelegate AccessDenied;
        protected virtual void OnAccessDenied()
        {
            if (AccessDenied != null)
                AccessDenied(this);
        }
        public event MessageBodyInfoDelegate MessageBodyReceive;
        protected virtual void OnMessageBodyReceive(string articleReference, string fileName)
        {
            if (MessageBodyReceive != null)
                MessageBodyReceive(this, articleReference, fileName);
        }
        public event MessageBodyInfoDelegate NoSuchArticle;
        protected virtual void OnNoSuchArticle(string articleReference, string fileName)
        {
            if (NoSuchArticle != null)
                NoSuchArticle(this, articleReference, fileName);
        }
        public event MessageBodyBeingReceivedDelegate MessageBodyBeingReceived;
        protected virtual void OnMessageBodyBeingReceived(string fileName, int bytes)
        {
            if (MessageBodyBeingReceived != null)
                MessageBodyBeingReceived(this, fileName, bytes);
        }

        /// <summary>
        /// Packs reference and file name into one string that Operation splits at the first "***",
        /// so the reference must not contain that sequence; Operation also drops the reference's
        /// first and last characters, expecting angle brackets.
        /// </summary>
        public void GetBody(string articleReference, string fileName)
        {
            operations.Enqueue("ARTICLE " + articleReference + "***" + fileName);
        }

        /// <summary>
        /// Only the exception thread starts here; it loops for the life of the process, across
        /// reconnects, while the socket and other threads wait for Connect.
        /// </summary>
        public Engine(int indexInArray, IPEndPoint remotehost, string userName, string password)
        {
            this.indexInArray = indexInArray;
            this.remotehost = remotehost;
            this.userName = userName;
            this.password = password;

            // Creates the new exception thread.
            ExceptionInstance = new Thread(new ThreadStart(ExceptionHandle));
            ExceptionInstance.Name = "EXCEPTION THREAD " + this.GetIndexInArray();
            ExceptionInstance.IsBackground = true;
            ExceptionInstance.Start();
        }

        public int GetIndexInArray()
        {
            return indexInArray;
        }

        public void Connect()
        {
            try
            {
                // The server greeting is the first reply the dispatcher expects.
                state = State.Connect;
                // Fresh queues on each Connect discard chunks and answers left from an earlier
                // connection.
                inMessages = Queue.Synchronized(new Queue());
                outMessages = Queue.Synchronized(new Queue());
                s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                DebugOutput.WriteEvent("Socket Assigned");
                // Port 0 lets the system pick any free local port.
                s.Bind(new IPEndPoint(IPAddress.Any, 0));
                s.Connect(remotehost);
                // Starts the timeout window at connect time.
                lastRead = DateTime.Now;
                active = true;


                ReadInstance = new Thread(new ThreadStart(Read));
                ReadInstance.Name = "READ THREAD " + this.GetIndexInArray();
                ReadInstance.IsBackground = true;
                ReadInstance.Start();

                WriteInstance = new Thread(new ThreadStart(Write));
                WriteInstance.Name = "WRITE THREAD " + this.GetIndexInArray();
                WriteInstance.IsBackground = true;
                WriteInstance.Start();

                DispatchInstance = new Thread(new ThreadStart(Dispatcher));
                DispatchInstance.Name = "DISPATCH THREAD " + this.GetIndexInArray();
                DispatchInstance.IsBackground = true;
                DispatchInstance.Start();
            }
            catch (Exception e)
            {
                // Any failure from socket creation to thread start is reported with the exception
                // text.
                OnConnectionError(e.Message);
            }
        }

        /// <summary>
        /// Sent verbatim once the session is authenticated and earlier operations are done;
        /// Operation appends CRLF.
        /// </summary>
        public void SendRawCommand(string command)
        {
            operations.Enqueue(command);
        }

        private void Read()
        {
            // Reused receive buffer; each chunk is copied into an exact-size array so queued
            // entries never share it.
            byte[] data = new byte[200000];
            try
            {
                while (active)
                {
                    Thread.Sleep(100);
                    int count = 0;
                    count = s.Receive(data, 0, data.Length, SocketFlags.None);
                    // Zero bytes means the peer closed the stream; OnConnectionError clears
                    // active, so the loop ends.
                    if (count == 0)
                    {
                        OnConnectionError("Connection was broken");
                    }

                    if (count > 0)
                    {
                        byte[] buffer = new byte[count];
                        for (int i = 0; i < count; i++) buffer[i] = data[i];
                        inMessages.Enqueue(buffer);

                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                // Abort from ShutDown: mark the session inactive and let the abort continue.
                active = false;
                throw ex;
            }
            catch (Exception )
            {
                // on suppose que la socket a été coupée volontairement !
                // on lance donc une exception pour que le réseau gère la nouvelle connexion
                exceptions.Enqueue("CONERR");
            }
        }

        private void Write()
        {
            try
            {
                while (active)
                {
                    Thread.Sleep(100);
                    // At most one queued buffer is sent per tick; an empty buffer sends nothing.
                    if (outMessages.Count > 0)
                    {
                        object o = outMessages.Dequeue();
                        byte[] buffer = (byte[])o;
                        s.Send(buffer, 0, buffer.Length, SocketFlags.None);
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                active = false;
                throw ex;
            }
            catch (Exception)
            {
                // Send failures, including those on a socket closed by ShutDown or
                // OnConnectionError, go to the exception thread.
                exceptions.Enqueue("CONERR");
            }
        }

        private void Dispatcher()
        {
            try
            {
                while (active)
                {
                    Thread.Sleep(100);
                    // The difference is negative: lastRead 101 s ago gives -101, below -100, so
                    // TIMEOUT is posted and this loop ends while read and write continue until
                    // ExceptionHandle clears active.
                    if (lastRead.Subtract(DateTime.Now).TotalSeconds < -100)
                    {
                        exceptions.Enqueue("TIMEOUT");
                        break;
                    }
                    // Each chunk is handled as one reply, recognised by the status code in its
                    // first four bytes.
                    if (inMessages.Count > 0)
                    {
                        object o = inMessages.Dequeue();
                        byte[] buffer = (byte[])o;

                        lastRead = DateTime.Now;
                        // Stays empty when no answer is due; an empty array is queued and sends
                        // nothing.
                        string nextCommand = "";

                        if (state == State.Connect)
                        {
                            // A 200 or 201 greeting starts login if a user name was given,
                            // otherwise work begins at once.
                            if (CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("200 ")) || CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("201 ")))
                            {
                                if (userName != "")
                                {
                                    nextCommand = "AUTHINFO USER " + userName + "\r\n";
                                    state = State.USERSent;
                                }
                                else
                                {
                                    state = State.Authenticated;
                                    OnAuthorized();
                                    // Operation blocks this thread until a command is queued, so
                                    // no further chunks are handled meanwhile.
                                    nextCommand = Operation();
                                }
                            }
                        }
                        else if (state == State.USERSent)
                        {
                            // 381 asks for the password; 281 means the user name alone was
                            // accepted.
                            if (CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("381 ")))
                            {
                                nextCommand = "AUTHINFO PASS " + password + "\r\n";
                                state = State.passwordSent;
                            }
                            if (CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("281 ")))
                            {
                                state = State.Authenticated;
                                OnAuthorized();
                                nextCommand = Operation();
                            }
                        }
                        else if (state == State.passwordSent)
                        {
                            if (CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("281 ")))
                            {
                                state = State.Authenticated;
                                OnAuthorized();
                                nextCommand = Operation();
                            }
                            // 502 or 481 ends the session: subscribers hear AccessDenied, then
                            // ShutDown closes the socket and aborts the worker threads.
                            if (CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("502 ")) || CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("481 ")))
                            {
                                state = State.AccessDenied;
                                OnAccessDenied();
                                ShutDown();  
                            }
                        }
                        else if (state == State.ArticleRequested)
                        {
                            // 430 means the server has no such article; the engine returns to
                            // Authenticated and takes the next command.
                            if (CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("430 ")))
                            {
                                state = State.Authenticated;
                                OnNoSuchArticle(articleReference, downloadToFileName);
                                nextCommand = Operation();
                            }
                            else if (CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("220 ")))
                            {
                                // 220 or 222 starts a body; the chunk carrying the status line is
                                // copied into fileData below in this same pass, which is why
                                // StoreMessage skips the first line.
                                state = State.ArticleBeingReceived;
                                fileData = null;
                                fileData = new byte[2000000];
                                fileIndex = 0;

                            }
                            else if (CheckPatternAtPosition(0, buffer, Encoding.ASCII.GetBytes("222 ")))
                            {
                                state = State.ArticleBeingReceived;
                                fileData = null;
                                fileData = new byte[2000000];
                                fileIndex = 0;
                            }

                        }

                        // Not an else, so the chunk that switched state also falls through here.
                        if (state == State.ArticleBeingReceived)
                        {
                            if (fileData != null)
                            {
                                // Grows by doubling or to the exact need, whichever is larger,
                                // capped at int.MaxValue; fileIndex 1,999,000 plus a 5,000-byte
                                // chunk needs 2,004,000, so 2,000,000 bytes become 4,000,000.
                                if ((long)fileIndex + buffer.Length > fileData.Length)
                                {
                                    long newSize = Math.Max((long)fileData.Length * 2, (long)fileIndex + buffer.Length);
                                    Array.Resize(ref fileData, (int)Math.Min(newSize, int.MaxValue));
                                }
                                BufferCopy(buffer, ref fileData, 0, fileIndex, buffer.Length);
                            }

                            fileIndex += buffer.Length;

                            // Reports the running total, status line included.
                            OnMessageBodyBeingReceived(downloadToFileName, fileIndex);

                            // The test runs on the accumulated data, so a terminator split across
                            // two chunks is still found.
                            if (IsTerminated(fileData, fileIndex))
                            {
                                state = State.ArticleReceived;


                                string test = Encoding.ASCII.GetString(fileData, 0, 200);


                                int idx = test.IndexOf("<") + 1;
                                int idx2 = test.IndexOf(">", idx);
                                string subject = test.Substring(idx, idx2 - idx);
                                subject = subject.Replace("Subject: ", "").Replace("\r\n", "");

                                // Clean removes dot-stuffing from the used part only; StoreMessage
                                // then drops the status line.
                                StoreMessage(Clean(fileData, fileIndex), downloadToFileName);

                                OnMessageBodyReceive(articleReference, downloadToFileName);
                                downloadToFileName = "";
                                nextCommand = Operation();
                            }
                        }
                        outMessages.Enqueue(Encoding.ASCII.GetBytes(nextCommand));
                    }
                }
            }
            catch (Exception)
            {
                // Only failures while active are posted; once active is false, as after Operation
                // returns null and the null command cannot be encoded, the loop ends silently.
                if (active) exceptions.Enqueue("CONERR");
            }
        }

        private void ExceptionHandle()
        {
            // Polls forever on its background thread; unknown codes are ignored.
            while (true)
            {
                Thread.Sleep(100);
                if (exceptions.Count > 0)
                {
                    string exception = exceptions.Dequeue().ToString();
                    switch (exception)
                    {
                        case "CONERR":
                            OnConnectionError("Connection Error");
                            break;
                        case "TIMEOUT":
                            // Stops the loops before OnTimeOut closes the socket; the read thread,
                            // blocked in Receive, can then fail and post CONERR, so a timeout can
                            // be followed by ConnectionError.
                            active = false;
                            OnTimeOut();
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread, waits for a queued command or returns null once the
        /// session stops, and switches state for article requests. Example: "ARTICLE
        /// &lt;a@b&gt;***f1" plus CRLF (20 chars, "***" at 13) gives file name "f1", reference
        /// "a@b" without brackets, and sends "ARTICLE &lt;a@b&gt;" plus CRLF.
        /// </summary>
        private string Operation()
        {
            while (true)
            {
                if (operations.Count > 0)
                {
                    break;
                }
                else
                {
                    if (active == false) return null;
                    Thread.Sleep(100);
                }
            }
            string nextCommand = operations.Dequeue().ToString() + "\r\n";
            // The time spent waiting for work is no silence of the server.
            lastRead = DateTime.Now;

            lastCommand = nextCommand;
            if (nextCommand.StartsWith("ARTICLE "))
            {
                Thread.Sleep(forcedDelay);
                state = State.ArticleRequested;
                int idx = nextCommand.IndexOf("***");
                downloadToFileName = nextCommand.Substring(idx + 3, nextCommand.Length - idx - 5);
                articleReference = nextCommand.Substring(9, idx - 10);
                return nextCommand.Substring(0, idx) + "\r\n";
            }
            else
            {
                // BODY enters the same download path, but file name and reference keep their
                // previous values.
                if (nextCommand.StartsWith("BODY ")) state = State.ArticleRequested;
                return nextCommand;
            }
        }

        /// <summary>
        /// Writes to SegmentsDirectory + name + ".dat", replacing any existing file, from just
        /// after the first CRLF so the status line is left out; with no CRLF the search gives -1,
        /// so writing starts at byte 1.
        /// </summary>
        public void StoreMessage(byte[] buffer, string fileName)
        {
            FileStream fs = File.Open(Parameters.SegmentsDirectory + fileName + ".dat", FileMode.Create, FileAccess.Write, FileShare.Read);
            try
            {
                int pos = SeekBytePattern(0, buffer, Encoding.ASCII.GetBytes("\r\n")) + 2;
                fs.Write(buffer, pos, buffer.Length - pos);
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Copies byte by byte; target must already hold targetStart + length bytes, which the
        /// dispatcher's resize ensures.
        /// </summary>
        public void BufferCopy(byte[] source, ref byte[] target, int sourceStart, int targetStart, int length)
        {
            for (int i = 0; i < length; i++) target[i + targetStart] = source[i + sourceStart];
        }

        /// <summary>
        /// Undoes NNTP dot-stuffing: a dot following CR LF dot is dropped, so CR LF dot dot x
        /// becomes CR LF dot x. i counts dropped bytes and each kept byte moves i places left; the
        /// closing CR LF dot CR LF is kept.
        /// </summary>
        public static byte[] Clean(byte[] dirty, int DirtyLength)

        {
            int i = 0;
            byte[] tmp = new byte[DirtyLength];

            int j = 0;
            for (j = 0; j < DirtyLength; j++)
            {
                if (dirty[j] == (byte)'.')
                {
                    if (dirty[j - 1] == (byte)'.' && dirty[j - 2] == (byte)'\n' && dirty[j - 3] == (byte)'\r')
                    {
                        i++;
                    }
                    else
                    {
                        tmp[j - i] = dirty[j];
                    }
                }
                else
                {
                    tmp[j - i] = dirty[j];
                }
            }

            byte[] clean = new byte[DirtyLength - i];

            for (j = 0; j < clean.Length; j++)
            {
                clean[j] = tmp[j];
            }
            return clean;
        }

        /// <summary>
        /// Setting shutdown first keeps socket errors caused by closing from raising
        /// ConnectionError; any exception, such as from a socket never created, is swallowed.
        /// </summary>
        public void ShutDown()
        {
            try
            {
                shutdown = true;
                active = false;
                s.Shutdown(SocketShutdown.Receive);
                s.Close();
                ReadInstance.Abort();
                WriteInstance.Abort();
                DispatchInstance.Abort();
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// True when the last five used bytes are CR LF dot CR LF, the NNTP end-of-response line;
        /// fewer than five bytes or an index past the buffer count as unfinished.
        /// </summary>
        private bool IsTerminated(byte[] fileData, int fileIndex)
        {
            if (fileData == null) return false;
            if (fileData.Length < 5) return false;
            if (fileIndex < 5 || fileIndex > fileData.Length) return false;
            if (fileData[fileIndex - 1] == (byte)'\n' &&
                fileData[fileIndex - 2] == (byte)'\r' &&
                fileData[fileIndex - 3] == (byte)'.' &
                fileData[fileIndex - 4] == (byte)'\n' &
                fileData[fileIndex - 5] == (byte)'\r')
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the first index from startSearchFrom where the pattern matches and at least one
        /// byte follows it, or -1.
        /// </summary>
        private int SeekBytePattern(int startSearchFrom, byte[] buffer, byte[] searchPattern)
        {
            int position = -1;
            for (int i = startSearchFrom; i < buffer.Length - searchPattern.Length; i++)
            {
                if (CheckPatternAtPosition(i, buffer, searchPattern))
                {
                    position = i;
                    break;
                }
            }
            return position;
        }

        /// <summary>
        /// Compares byte by byte from start; an empty pattern gives false, and start plus the
        /// pattern length must fit in buffer.
        /// </summary>
        private bool CheckPatternAtPosition(int start, byte[] buffer, byte[] searchPattern)
        {
            bool patternFound = false;

            for (int i = 0; i < searchPattern.Length; i++)
            {
                if (buffer[start + i] == searchPattern[i])
                {
                    patternFound = true;
                }
                else
                {
                    patternFound = false;
                    break;
                }
            }

            return patternFound;
        }

        #region IDisposable Members

        /// <summary>
        /// Same as ShutDown; the exception thread keeps running.
        /// </summary>
        void IDisposable.Dispose()
        {
            ShutDown();
        }

        #endregion
    }
}
