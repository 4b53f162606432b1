using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Example
{
    /// <summary>
    /// A caller's use of the library: a Server that prints and sends back what it gets, and a
    /// Client that sends each message and prints the answers.
    /// Usage: ADDRESS PORT LOCALPORT MESSAGE...
    /// </summary>
    class Program
    {
        static void Main(String[] args)
        {
            TCP.Server server = new TCP.Server(args[0], int.Parse(args[1]));
            server.RecvEvent += (str) =>
            {
                Console.Write("server got: " + str);
                server.Send(str.TrimEnd('\r', '\n'));
            };

            int answers = 0;
            TCP.Client client = new TCP.Client(args[0], int.Parse(args[1]), args[2]);
            client.RecvEvent += (bytes, nLength) =>
            {
                String text = Encoding.UTF8.GetString(bytes, 0, nLength);
                Console.Write("client got: " + text);
                Interlocked.Add(ref answers, text.Split('\n').Length - 1);
            };
            client.ConnectServer();

            int messages = args.Length - 3;
            if (WaitFor(() => client.IsConnected && server.IsConnected))
            {
                for (int i = 3; i < args.Length; i++)
                    client.Send(args[i]);
                WaitFor(() => answers >= messages);
            }
            else
                Console.WriteLine("not connected: " + client.ConnectError?.Message);
            client.Close();
            server.Close();
        }

        /// <summary>
        /// Polls until the condition holds, for five seconds at most.
        /// </summary>
        static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            return condition();
        }
    }
}
