using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Npgsql;
using Xunit;

/// <summary>
/// Runs only where PostgreSQL is reachable: DATABASE_URL is set, or Debian's server binaries
/// (/usr/lib/postgresql/N/bin) are installed so that PostgresCluster can start its own.
/// </summary>
public sealed class PostgresFactAttribute : FactAttribute
{
    public PostgresFactAttribute()
    {
        // A non-empty DATABASE_URL or an installed initdb is enough; otherwise the test is skipped
        // with the reason.
        if (Environment.GetEnvironmentVariable("DATABASE_URL") is not { Length: > 0 } && PostgresCluster.BinDirectory is null)
        {
            Skip = "PostgreSQL: DATABASE_URL is not set and no server binaries under /usr/lib/postgresql/*/bin.";
        }
    }
}

/// <summary>
/// A throwaway PostgreSQL cluster in a temp directory (initdb -A trust, unix socket only), run as
/// the postgres user when the tests run as root. Each test gets its own fresh database.
/// </summary>
public sealed class PostgresCluster : IDisposable
{
    /// <summary>
    /// The newest version directory with an initdb is chosen. The order is ordinal on the path
    /// text, so .../9/bin sorts ahead of .../16/bin.
    /// </summary>
    public static readonly string? BinDirectory = Directory.Exists("/usr/lib/postgresql")
        ? Directory.GetDirectories("/usr/lib/postgresql")
            .Select(version => Path.Combine(version, "bin"))
            .Where(bin => File.Exists(Path.Combine(bin, "initdb")))
            .OrderByDescending(bin => bin, StringComparer.Ordinal)
            .FirstOrDefault()
        : null;

    private readonly string? _root;
    private readonly string _adminConnectionString;

    public PostgresCluster()
    {
        var url = Environment.GetEnvironmentVariable("DATABASE_URL");
        // With DATABASE_URL the external server is used. _root stays null, so Dispose stops
        // nothing.
        if (url is { Length: > 0 })
        {
            var home = Path.Combine(Path.GetTempPath(), "cell-db-pg-url-" + Guid.NewGuid().ToString("N"));
            _adminConnectionString = Dramenex.Cell.Db.CellDatabaseOptions.Resolve(home).PostgresConnectionString
                ?? throw new InvalidOperationException("DATABASE_URL does not name PostgreSQL.");
            return;
        }

        _root = Path.Combine(Path.GetTempPath(), "cell-db-pg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_root);
        var asRoot = Environment.UserName == "root";
        // PostgreSQL will not run as root, so the server tools run as postgres and need to own the
        // directory.
        if (asRoot) Run("chown", "postgres", _root);
        // With listen_addresses empty the server takes no TCP connections. The port only names the
        // socket file under _root.
        var port = FreePort();
        var data = Path.Combine(_root, "data");
        // Trust authentication and --no-sync suit a cluster that is deleted after the test.
        RunServer("initdb", asRoot, "-D", data, "-A", "trust", "-U", "postgres", "--no-sync");
        // -w makes pg_ctl return only once the server accepts connections.
        RunServer("pg_ctl", asRoot, "-D", data, "-l", Path.Combine(_root, "log"), "-w", "-o",
            $"-k {_root} -p {port} -c listen_addresses=''", "start");
        _adminConnectionString = new NpgsqlConnectionStringBuilder
        {
            Host = _root, Port = port, Username = "postgres", Database = "postgres", Pooling = false,
        }.ToString();
    }

    /// <summary>Creates an empty database and returns its connection string.</summary>
    public string CreateDatabase()
    {
        // The guid in "N" form is hex digits only, so the quoted identifier needs no escaping.
        var name = "cell_" + Guid.NewGuid().ToString("N");
        using (var connection = new NpgsqlConnection(_adminConnectionString))
        {
            connection.Open();
            using var command = new NpgsqlCommand($"CREATE DATABASE \"{name}\"", connection);
            command.ExecuteNonQuery();
        }

        return new NpgsqlConnectionStringBuilder(_adminConnectionString) { Database = name }.ToString();
    }

    public void Dispose()
    {
        NpgsqlConnection.ClearAllPools();
        if (_root is null) return;
        // Immediate shutdown skips the checkpoint, since the data directory is deleted next.
        RunServer("pg_ctl", Environment.UserName == "root", "-D", Path.Combine(_root, "data"), "-m", "immediate", "-w", "stop");
        Directory.Delete(_root, recursive: true);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static void RunServer(string tool, bool asRoot, params string[] arguments)
    {
        var path = Path.Combine(BinDirectory!, tool);
        if (asRoot) Run("runuser", ["-u", "postgres", "--", path, .. arguments]);
        else Run(path, arguments);
    }

    private static void Run(string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Stdout is read asynchronously while stderr is read to the end, so neither pipe can fill
        // and block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{fileName} {string.Join(' ', arguments)} exited {process.ExitCode}: {error}{output.Result}");
        }
    }
}
