/*
 * Pairs an account with a session; equality compares both strings.
 */
namespace Dramenex.ExtensionHost;

public readonly record struct SessionKey(string Account, string Session);
