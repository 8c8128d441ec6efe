namespace Dramenex.Analytics.Db;

/// <summary>
/// Which relational provider backs the analytics log.
/// </summary>
public enum AnalyticsDatabaseProviderKind
{
	/// <summary>
	/// Sqlite is the zero value, so an unset kind selects it.
	/// </summary>
	Sqlite,
	Postgres,
}
