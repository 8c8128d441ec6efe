/*
 * Resolves durable command facts to a canonical preflight, or null.
 */
namespace Dramenex.Code.Server;

public interface IExecutionWorkPreflightAuthority { Task<CanonicalExecutionWorkPreflight?> ResolveAsync(DurableExecutionCommandFacts command, CancellationToken cancellationToken = default); }
