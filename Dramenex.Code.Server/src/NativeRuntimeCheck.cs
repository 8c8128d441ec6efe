/*
 * A command-line probe runs a query on an in-memory SQLite database and then calls a native crypto
 * routine. On success it writes one JSON line with the SQLite version to standard output and
 * returns 0. On any failure it writes a JSON error to standard error and returns 78.
 */
using System.Text.Json;

using Microsoft.Data.Sqlite;

namespace Dramenex.Code.Server;

/// <summary>Linked native-runtime readiness check.</summary>
internal static class NativeRuntimeCheck
{
    public const string Command = "--native-runtime-check";

    public static int Run(TextWriter standardOutput, TextWriter standardError)
    {
        // Tracks which probe is running so the error report names the failing module. It becomes
        // "sodium" just before the crypto step.
        string module = "sqlite";
        try
        {
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();

            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT sqlite_version()";
            string sqliteVersion = (string)command.ExecuteScalar()!;

            module = "sodium";
            byte[] publicKey = Sodium.ScalarMult.Base(new byte[32]);
            // The crypto probe passes only if the call returns exactly 32 bytes.
            if (publicKey.Length != 32)
            {
                throw new InvalidOperationException("Native crypto probe failed.");
            }

            standardOutput.WriteLine(JsonSerializer.Serialize(new { ready = true, sqliteVersion, cryptoReady = true }));
            return 0;
        }
        catch (Exception error)
        {
            // Only the exception's type name is reported, never its message.
            standardError.WriteLine(JsonSerializer.Serialize(new
            {
                ready = false,
                error = "native_runtime_unavailable",
                module,
                detail = error.GetType().Name,
            }));
            return 78;
        }
    }
}
