/*
 * Hands a username and password to a Git child process through a named pipe rather than through
 * its environment or command line. Create checks the inputs, and the constructor makes a private
 * temp directory, writes an askpass script into it and starts the pipe server. Configure points a
 * ProcessStartInfo at that script and pipe. The script relaunches this host with git-askpass,
 * which reads one line from the pipe for each prompt. DisposeAsync stops the server, zeroes the
 * credential bytes and deletes the directory, while the credential's expiry stops the server on
 * its own.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace Dramenex.Daemon.Sessions;

internal sealed class GitAskpassCredentialChannel : IAsyncDisposable
{
	private readonly CancellationTokenSource _lifetime = new();
	private readonly Task _serverTask;
	private readonly string _tempDirectory;
	private readonly string _scriptPath;
	private readonly string _pipeName;
	private readonly string _remote;
	private readonly byte[] _username;
	private readonly byte[] _password;
	/// <summary>
	/// Counts accepted pipe connections and is never reset: the connection counted as 0 receives
	/// the username, 1 the password, and every later one an empty line.
	/// </summary>
	private int _credentialIndex;
	private GitAskpassCredentialChannel(
		string username,
		string password,
		long expiresAtMs,
		string remote
	)
	{
		_username = Encoding.UTF8.GetBytes(username);
		_password = Encoding.UTF8.GetBytes(password);
		_remote = remote;
		// For example, an expiresAtMs 10,000 ms ahead gives CancelAfter(10 s), after which
		// ServeAsync stops accepting; a past or current expiry throws before any directory or file
		// exists.
		var ttl = expiresAtMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		if (ttl <= 0)
			throw new InvalidOperationException("The Git credential has expired.");
		_lifetime.CancelAfter(TimeSpan.FromMilliseconds(ttl));
		// The N format gives 32 hex digits with no dashes, and the one name is used both for the
		// pipe and for the temp directory.
		_pipeName = $"dramenex-git-{Guid.NewGuid():N}";
		_tempDirectory = Path.Combine(Path.GetTempPath(), _pipeName);
		Directory.CreateDirectory(_tempDirectory);
		// On Unix the directory is limited to owner read, write and execute; on Windows its
		// permissions are left unchanged.
		if (!OperatingSystem.IsWindows())
			File.SetUnixFileMode(
				_tempDirectory,
				UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
			);
		_scriptPath = Path.Combine(
			_tempDirectory,
			OperatingSystem.IsWindows() ? "askpass.cmd" : "askpass.sh"
		);
		// The script contains only environment variable references, never the credential, and is
		// written with no byte-order mark so the shebang or @echo line comes first.
		File.WriteAllText(_scriptPath, CreateScript(), new UTF8Encoding(false));
		if (!OperatingSystem.IsWindows())
			File.SetUnixFileMode(
				_scriptPath,
				UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
			);
		// The server runs from construction onward, and its task is awaited only in DisposeAsync.
		_serverTask = ServeAsync(_lifetime.Token);
	}

	public static GitAskpassCredentialChannel Create(
		string username,
		string password,
		long expiresAtMs,
		string remote
	)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(username);
		ArgumentException.ThrowIfNullOrWhiteSpace(password);
		// Each value is sent over the pipe as one newline-terminated line, so an embedded CR or LF
		// would break it into extra answers.
		if (username.Contains('\r') || username.Contains('\n') || password.Contains('\r') || password.Contains('\n'))
			throw new InvalidOperationException("The provider credential cannot be used as an HTTP Git credential.");
		if (!Uri.TryCreate(remote, UriKind.Absolute, out var remoteUri) || remoteUri.Scheme != Uri.UriSchemeHttps)
			throw new InvalidOperationException("Connected Git credentials require an HTTPS repository URL.");
		return new GitAskpassCredentialChannel(username, password, expiresAtMs, remote);
	}

	public void Configure(ProcessStartInfo startInfo)
	{
		ArgumentNullException.ThrowIfNull(startInfo);
		// This is resolved on every call and throws if the host path cannot be found.
		var (host, assembly) = ResolveHostLauncher();
		startInfo.Environment["GIT_ASKPASS"] = _scriptPath;
		startInfo.Environment["SSH_ASKPASS"] = _scriptPath;
		// Git may not prompt on the terminal, and the system config is ignored while the global
		// config is set to the null device.
		startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
		startInfo.Environment["GIT_CONFIG_NOSYSTEM"] = "1";
		startInfo.Environment["GIT_CONFIG_GLOBAL"] = OperatingSystem.IsWindows() ? "NUL" : "/dev/null";
		startInfo.Environment["DRAMENEX_GIT_CREDENTIAL_PIPE"] = _pipeName;
		startInfo.Environment["DRAMENEX_GIT_EXPECTED_REMOTE"] = _remote;
		startInfo.Environment["DRAMENEX_GIT_ASKPASS_EXE"] = host;
		// Removing the variable keeps an inherited value from sending the script down the
		// dotnet-plus-assembly branch.
		if (assembly is null)
			startInfo.Environment.Remove("DRAMENEX_GIT_ASKPASS_DLL");
		else
			startInfo.Environment["DRAMENEX_GIT_ASKPASS_DLL"] = assembly;
	}

	public string RedactOutput(string value)
	{
		if (string.IsNullOrEmpty(value))
			return value;
		var redacted = value;
		var username = Encoding.UTF8.GetString(_username);
		var password = Encoding.UTF8.GetString(_password);
		// The username is replaced before the password, each by ordinal match, and empty values
		// are skipped so Replace is never called with an empty search string.
		if (username.Length > 0)
			redacted = redacted.Replace(username, "[redacted]", StringComparison.Ordinal);
		if (password.Length > 0)
			redacted = redacted.Replace(password, "[redacted]", StringComparison.Ordinal);
		return redacted;
	}

	private async Task ServeAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			// A fresh single-instance pipe, limited to the current user, is made each iteration
			// and disposed at its end, so each askpass call gets its own connection.
			await using var pipe = new NamedPipeServerStream(
				_pipeName,
				PipeDirection.InOut,
				1,
				PipeTransmissionMode.Byte,
				PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous
			);
			try
			{
				await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
				// Subtracting 1 from Interlocked.Increment gives a zero-based index that is unique
				// even if connections overlap.
				var index = Interlocked.Increment(ref _credentialIndex) - 1;
				var value = index switch { 0 => _username, 1 => _password, _ => Array.Empty<byte>() };
				await pipe.WriteAsync(value, cancellationToken).ConfigureAwait(false);
				await pipe.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
				await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				// Cancellation, whether from DisposeAsync or from expiry, ends the loop.
				break;
			}
			catch (IOException)
			{
				// An IOException, such as a client that disconnects mid-write, goes on to a new
				// pipe, but the index has already advanced.
				continue;
			}
		}
	}

	private string CreateScript()
	{
		// Both scripts use the assembly branch only when DRAMENEX_GIT_ASKPASS_DLL is set; cmd's
		// %~1 passes the first argument without quotes, while sh's $* joins all arguments.
		if (OperatingSystem.IsWindows())
			return "@echo off\r\n"
				+ "if defined DRAMENEX_GIT_ASKPASS_DLL (\r\n"
				+ "  \"%DRAMENEX_GIT_ASKPASS_EXE%\" \"%DRAMENEX_GIT_ASKPASS_DLL%\" git-askpass --pipe \"%DRAMENEX_GIT_CREDENTIAL_PIPE%\" --prompt \"%~1\"\r\n"
				+ ") else (\r\n"
				+ "  \"%DRAMENEX_GIT_ASKPASS_EXE%\" git-askpass --pipe \"%DRAMENEX_GIT_CREDENTIAL_PIPE%\" --prompt \"%~1\"\r\n"
				+ ")\r\n";
		return "#!/bin/sh\n"
			+ "if [ -n \"$DRAMENEX_GIT_ASKPASS_DLL\" ]; then\n"
			+ "  exec \"$DRAMENEX_GIT_ASKPASS_EXE\" \"$DRAMENEX_GIT_ASKPASS_DLL\" git-askpass --pipe \"$DRAMENEX_GIT_CREDENTIAL_PIPE\" --prompt \"$*\"\n"
			+ "fi\n"
			+ "exec \"$DRAMENEX_GIT_ASKPASS_EXE\" git-askpass --pipe \"$DRAMENEX_GIT_CREDENTIAL_PIPE\" --prompt \"$*\"\n";
	}

	private static (string Host, string? Assembly) ResolveHostLauncher()
	{
		var processPath = Environment.ProcessPath;
		if (string.IsNullOrWhiteSpace(processPath))
			throw new InvalidOperationException("The Dramenex host executable could not be resolved for Git authentication.");
		// Under the dotnet muxer, the entry assembly path must be passed as the first argument; an
		// apphost runs alone.
		if (string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
		{
			var entryAssembly = Assembly.GetEntryAssembly()?.Location;
			if (string.IsNullOrWhiteSpace(entryAssembly) || !File.Exists(entryAssembly))
				throw new InvalidOperationException("The Dramenex host assembly could not be resolved for Git authentication.");
			return (processPath, entryAssembly);
		}
		return (processPath, null);
	}

	/// <summary>
	/// Awaiting the server before zeroing keeps a pending write from reading the arrays as they are
	/// cleared; errors from the server task and from directory deletion are swallowed.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		_lifetime.Cancel();
		try { await _serverTask.ConfigureAwait(false); } catch { }
		_lifetime.Dispose();
		CryptographicOperations.ZeroMemory(_username);
		CryptographicOperations.ZeroMemory(_password);
		try { Directory.Delete(_tempDirectory, recursive: true); } catch { }
	}
}
