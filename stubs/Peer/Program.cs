// Stand-in for the program at the other end of the port, which is outside code and not in this
// repo. It keeps the latest data that a TalkPort sent and hands it to each ListenPort request.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LibraryForLabVIEW;

namespace Peer
{
    public static class Program
    {
        private static readonly byte[] request = Encoding.Unicode.GetBytes("Wait for data");
        private static byte[] latest = new byte[0];

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Peer.exe PORT");
                return 1;
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                Socket client = listener.AcceptSocket();
                var thread = new Thread(() =>
                {
                    Serve(client);
                });
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static void Serve(Socket client)
        {
            try
            {
                while (true)
                {
                    byte[] message = client.ReadBytes();
                    if (message.SequenceEqual(request))
                    {
                        client.WriteBytes(latest);
                        continue;
                    }
                    if (!message.SequenceEqual(latest))
                    {
                        Console.WriteLine("{0} bytes: {1}", message.Length, Encoding.UTF8.GetString(message));
                    }
                    latest = message;
                    client.WriteBytes(new byte[0]);
                }
            }
            catch (SocketException)
            {
                // The connection closed, which ends this thread.
            }
            finally
            {
                client.Close();
            }
        }
    }
}
