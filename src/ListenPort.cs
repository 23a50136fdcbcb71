/*
 * Keeps a background TCP client on the loopback address that repeatedly sends the UTF-16 text
 * "Wait for data" as a length-prefixed frame and stores each length-prefixed reply in OutBytes.
 * SetUpSocket must run before Start, and Start runs the loop on a background thread until Stop or
 * StopThread ends it. The loop and its caller share OutBytes and stopThread without locking.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LibraryForLabVIEW
{
    public class ListenPort
    {
        public ListenPort()
        {
        }
        /// <summary>
        /// Runs Stop when the object is collected, so the socket is shut down and the thread ended
        /// even if the caller never called Stop.
        /// </summary>
        ~ListenPort()
        {
            this.Stop();
        }

        private bool stopThread;
        private bool isEnabled;
        private IPEndPoint ipPoint;
        private Socket sct;
        private Thread thread;
        private bool isStopped;
        /// <summary>
        /// A one-byte array so that OutBytes is never null before the first reply arrives.
        /// </summary>
        private byte[] outBytes = new byte[1];

        /// <summary>
        /// The loop replaces the whole array on each reply rather than filling it, so a reader
        /// always gets one complete message.
        /// </summary>
        public byte[] OutBytes
        {
            get { return outBytes; }
            set { outBytes = value; }
        }

        public bool StopThread
        {
            get { return stopThread; }
            set { stopThread = value; }
        }
        /// <summary>
        /// When isEnabled is false, no socket is made and Start and Stop do nothing. A closed
        /// Socket cannot connect again, so restarting after Stop needs a new call here first.
        /// </summary>
        public void SetUpSocket(int port, bool isEnabled)
        {
            this.isEnabled = isEnabled;
            if (this.isEnabled)
            {
                this.ipPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
                this.sct = new Socket(AddressFamily.InterNetwork,
                                       SocketType.Stream, ProtocolType.Tcp);
            }
        }
        public void Start()
        {
            if (this.isEnabled)
            {
                this.isStopped = false;
                this.stopThread = false;
                this.thread = new Thread(() =>
                {
                    this.Talking();
                });
                this.thread.IsBackground = true;
                this.thread.Start();
            }
        }
        /// <summary>
        /// Each pass sends a request, then blocks in ReadBytes until the full reply has arrived, so
        /// the peer's replies set the pace.
        /// </summary>
        private void Talking()
        {
            try
            {
                this.sct.Connect(this.ipPoint);
                while (!stopThread)
                {
                    // Encoding.Unicode is UTF-16 little-endian, so these 13 characters become 26
                    // bytes, sent after a 4-byte length of 26.
                    this.sct.WriteBytes(Encoding.Unicode.GetBytes("Wait for data"));
                    this.outBytes = this.sct.ReadBytes();
                    Thread.Sleep(4);
                }
                this.sct.Shutdown(SocketShutdown.Both);
                this.sct.Close();
                this.isStopped = true;
            }
            catch (Exception)
            {

            }

        }
        public void Stop()
        {
            // Set first so that, if Abort has no effect, the loop still leaves at its next check.
            this.stopThread = true;
            try
            {
                if (this.thread != null)
                    this.thread.Abort();
            }
            catch (Exception)
            {
            }
            if (this.isEnabled)
            {
                try
                {
                    // Closing the socket also wakes a Receive blocked in Talking, which then
                    // throws into its empty catch.
                    this.sct.Shutdown(SocketShutdown.Both);
                    this.sct.Close();
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
