// Stand-in for Microsoft SQL Server, for development and tests only. It is not SQL Server: it
// speaks just the part of TDS 7.4 that the three programs use and hands every statement to SQLite,
// one database file <folder>/<database>.db per database name.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStub;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: SqlServerStub <folder> [port]");
            return 2;
        }
        string folder = Path.GetFullPath(args[0]);
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
        listener.Start();
        // Port 0 lets the system choose; the line names the port that is really used.
        Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}, databases in {folder}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, folder).Run()) { IsBackground = true }.Start();
        }
    }
}
