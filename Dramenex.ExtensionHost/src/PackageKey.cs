/*
 * Pairs a package id with a version as one value-equal key.
 */
using System;

namespace Dramenex.ExtensionHost;

public readonly record struct PackageKey(string Id, string Version);
