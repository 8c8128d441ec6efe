using System.Xml.Linq;

namespace Dramenex.PlatformServices;

/// <summary>
/// The per-user launchd job (label io.dramenex.cell) that runs the installed cell: the property
/// list written for it, the ownership values read back from it, and the checks on the paths and
/// origin it names. Shared by the LaunchAgent registrar and the macOS update apply.
/// </summary>
public static class MacOsCellLaunchAgent
{
    public const string Label = "io.dramenex.cell";

    /// <summary>Ownership values of one registered cell job.</summary>
    public sealed record Agent(string InstallDirectory, string Executable, string Home, string Origin);

    /// <summary>An absolute path without a trailing separator; empty or relative input throws.</summary>
    public static string CleanPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("An absolute path is required.", nameof(path));
        var full = Path.GetFullPath(path);
        var trimmed = Path.TrimEndingDirectorySeparator(full);
        return trimmed.Length == 0 ? full : trimmed;
    }

    /// <summary>Throws when the path or any existing ancestor is a symbolic link.</summary>
    public static void RequireRegularPath(string path)
    {
        for (var current = CleanPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (info.Exists && info.LinkTarget is not null)
                throw new IOException($"'{current}' is a link; refusing a redirected path.");
        }
    }

    /// <summary>True for an explicit-port http origin on the loopback interface with nothing after it.</summary>
    public static bool IsPrivateOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback || uri.IsDefaultPort || uri.Port <= 0)
            return false;
        if (!string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return false;
        return origin.TrimEnd('/') == uri.GetLeftPart(UriPartial.Authority);
    }

    public static string BuildPropertyList(string installDir, string executable, string home, string? origin)
    {
        if (!IsPrivateOrigin(origin))
            throw new ArgumentException("The cell requires a private loopback origin.", nameof(origin));
        installDir = CleanPath(installDir);
        executable = CleanPath(executable);
        home = CleanPath(home);
        var plist = new XDocument(
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"),
                new XElement("dict",
                    Key("Label"), new XElement("string", Label),
                    Key("ProgramArguments"), new XElement("array",
                        new XElement("string", executable), new XElement("string", "cell")),
                    Key("WorkingDirectory"), new XElement("string", installDir),
                    Key("EnvironmentVariables"), new XElement("dict",
                        Key("DRAMENEX_HOME_DIR"), new XElement("string", home),
                        Key("DRAMENEX_INSTALL_DIR"), new XElement("string", installDir),
                        Key("ASPNETCORE_URLS"), new XElement("string", origin!.TrimEnd('/'))),
                    Key("RunAtLoad"), new XElement("true"),
                    Key("KeepAlive"), new XElement("true"),
                    Key("StandardOutPath"), new XElement("string", Path.Combine(home, "logs", "cell.out.log")),
                    Key("StandardErrorPath"), new XElement("string", Path.Combine(home, "logs", "cell.err.log")))));
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + plist;
    }

    /// <summary>Reads the ownership values of a cell property list; a foreign or malformed file throws.</summary>
    public static Agent ReadAgent(string plistPath)
    {
        RequireRegularPath(plistPath);
        var root = XDocument.Load(plistPath, LoadOptions.None).Root?.Element("dict")
            ?? throw new InvalidDataException("Not a property list.");
        var values = Dictionary(root);
        if (!values.TryGetValue("Label", out var label) || (label as string) != Label)
            throw new InvalidDataException("The LaunchAgent is not the cell job.");
        var arguments = values.GetValueOrDefault("ProgramArguments") as List<string>
            ?? throw new InvalidDataException("The LaunchAgent has no program.");
        var environment = values.GetValueOrDefault("EnvironmentVariables") as Dictionary<string, object>
            ?? throw new InvalidDataException("The LaunchAgent has no environment.");
        string Env(string name) => environment.GetValueOrDefault(name) as string
            ?? throw new InvalidDataException($"The LaunchAgent lacks {name}.");
        if (arguments.Count != 2 || arguments[1] != "cell")
            throw new InvalidDataException("The LaunchAgent does not run the cell.");
        return new Agent(Env("DRAMENEX_INSTALL_DIR"), arguments[0], Env("DRAMENEX_HOME_DIR"), Env("ASPNETCORE_URLS"));
    }

    public static bool Matches(Agent? agent, string installDir, string executable, string home, string? origin) =>
        agent is not null && origin is not null
        && agent.InstallDirectory == installDir && agent.Executable == executable
        && agent.Home == home && agent.Origin == origin.TrimEnd('/');

    /// <summary>
    /// Compares the job that `launchctl print` reports (its "program = ..." line and its
    /// "NAME => value" environment lines) with the expected values.
    /// </summary>
    public static bool LoadedJobMatches(string printOutput, string installDir, string executable, string home, string? origin)
    {
        if (string.IsNullOrEmpty(printOutput) || origin is null) return false;
        string? program = null;
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in printOutput.Split('\n'))
        {
            var line = raw.Trim();
            var arrow = line.IndexOf(" => ", StringComparison.Ordinal);
            if (arrow > 0)
                environment[line[..arrow].Trim()] = line[(arrow + 4)..].Trim();
            else if (line.StartsWith("program = ", StringComparison.Ordinal))
                program = line["program = ".Length..].Trim();
        }
        return program == executable
            && environment.GetValueOrDefault("DRAMENEX_INSTALL_DIR") == installDir
            && environment.GetValueOrDefault("DRAMENEX_HOME_DIR") == home
            && environment.GetValueOrDefault("ASPNETCORE_URLS") == origin.TrimEnd('/');
    }

    private static XElement Key(string name) => new("key", name);

    private static Dictionary<string, object> Dictionary(XElement dict)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        var items = dict.Elements().ToList();
        for (var i = 0; i + 1 < items.Count; i += 2)
        {
            if (items[i].Name != "key") throw new InvalidDataException("Malformed property list.");
            var value = items[i + 1];
            result[items[i].Value] = value.Name.LocalName switch
            {
                "dict" => Dictionary(value),
                "array" => value.Elements().Select(e => e.Value).ToList(),
                "true" => true,
                "false" => false,
                _ => value.Value,
            };
        }
        return result;
    }
}
