// Stand-in for SQL Server (not available on this machine): listens on 127.0.0.1, speaks enough TDS
// for Microsoft.Data.SqlClient, and runs the statements on SQLite through TSqlEngine. See README.md.
// Usage: SqlServerStandIn --port 14330 --db <file.db> --schema db/schema.sql [--seed stubs/SqlServer/seed.sql]
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
int port = opts.TryGetValue("port", out var p) ? int.Parse(p) : 14330;
if (!opts.TryGetValue("db", out var db)) { Console.Error.WriteLine("usage: SqlServerStandIn --port N --db file.db --schema schema.sql [--seed seed.sql]"); return 2; }

IBatchEngine engine = new TSqlEngine();
if (!File.Exists(db))
{
    if (!opts.TryGetValue("schema", out var schema)) { Console.Error.WriteLine($"{db} does not exist and no --schema given"); return 2; }
    var dir = Path.GetDirectoryName(Path.GetFullPath(db));
    if (dir != null) Directory.CreateDirectory(dir);
    engine.CreateDatabase(db, File.ReadAllText(schema), opts.TryGetValue("seed", out var seed) ? File.ReadAllText(seed) : null);
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port}");
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    new Thread(() => new TdsConnection(client, engine, db).Run()) { IsBackground = true }.Start();
}
