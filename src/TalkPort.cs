/*
 * Keeps a background TCP client on the loopback address that repeatedly sends the caller's
 * OutBytes as a length-prefixed frame and waits for a length-prefixed reply, which it discards.
 * SetUpSocket must run before Start, and Start runs the loop on a background thread until Stop or
 * StopThread ends it. The caller writes OutBytes while the loop reads it, with no locking.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LibraryForLabVIEW
{
    public class TalkPort
    {
        private bool stopThread;
        private bool isEnabled;
        private IPEndPoint ipPoint;
        private Socket sct;
        private Thread thread;
        private bool isStopped;
        /// <summary>
        /// A one-byte array so that the first send has data even if the caller has not yet set
        /// OutBytes.
        /// </summary>
        private byte[] outBytes = new byte[1];

        /// <summary>
        /// The loop reads this on every pass, so a new array set here goes out on the next send.
        /// Setting null makes WriteBytes throw and ends the thread.
        /// </summary>
        public byte[] OutBytes
        {
            get { return outBytes; }
            set { outBytes = value; }
        }

        public bool StopThread
        {
            get
            {
                return stopThread;
            }
            set
            {
                stopThread = value;
            }
        }

        public TalkPort()
        {
        }
        ~TalkPort()
        {
            this.Stop();
        }
        /// <summary>
        /// When isEnabled is false, no socket is made and Start and Stop do nothing. A closed
        /// Socket cannot connect again, so a restart needs a new call here first.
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
        /// Each pass sends the current OutBytes, then blocks until the peer replies. The reply is
        /// read only so the next send waits for it.
        /// </summary>
        private void Talking()
        {
            try
            {
                this.sct.Connect(this.ipPoint);
                while (!stopThread)
                {
                    this.sct.WriteBytes(this.OutBytes);
                    this.sct.ReadBytes();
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
