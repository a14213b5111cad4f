// Stand-in for Microsoft SQL Server: loads db/ into the engine, then serves TDS 7.4 on 127.0.0.1:<port>.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            Engine.Load(args.Length > 1 ? args[1] : "db");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"listening on 127.0.0.1:{port}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsConnection(client).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
