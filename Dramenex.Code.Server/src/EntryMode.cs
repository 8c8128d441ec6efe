namespace Dramenex.Code.Server;

/// <summary>What the executable runs as, from <see cref="EntryRouter.Decide"/>.</summary>
public enum EntryMode
{
    Cli,
    Cell,
    Server,
}
