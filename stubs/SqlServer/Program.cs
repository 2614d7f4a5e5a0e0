// SQL Server stand-in: listens on 127.0.0.1:$SQL_PORT for SqlClient (TDS 7.4) and runs each statement on
// PostgreSQL at 127.0.0.1:$PG_PORT, in the database the login's Initial Catalog names.
using System.Net;
using System.Net.Sockets;
using SqlServer;

AppContext.SetSwitch("Npgsql.EnableSqlRewriting", false); // the statements carry $1, $2, ... themselves
int port = int.Parse(Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330");
int pgPort = int.Parse(Environment.GetEnvironmentVariable("PG_PORT") ?? "54329");
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", PostgreSQL at 127.0.0.1:" + pgPort);
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    var session = new Session(client, pgPort);
    new Thread(session.Run) { IsBackground = true }.Start();
}
