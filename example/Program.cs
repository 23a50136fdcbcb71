// Does LabVIEW's part, which a VI does in the host: it drives a TalkPort and a ListenPort on one
// port, and no more.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using LibraryForLabVIEW;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example.exe PORT TEXT...");
                return 1;
            }
            int port = int.Parse(args[0]);
            var talk = new TalkPort();
            var listen = new ListenPort();
            talk.SetUpSocket(port, true);
            listen.SetUpSocket(port, true);
            talk.Start();
            listen.Start();
            foreach (string text in args.Skip(1))
            {
                talk.OutBytes = Encoding.UTF8.GetBytes(text);
                Thread.Sleep(200);
                Console.WriteLine(Encoding.UTF8.GetString(listen.OutBytes));
            }
            talk.Stop();
            listen.Stop();
            return 0;
        }
    }
}
