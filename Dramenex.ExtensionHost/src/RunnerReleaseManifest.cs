/*
 * Records for a runner release manifest, holding version fields, a protocol number, runner entries
 * and a component with SHA-256 strings, plus a record pairing executable and manifest paths with
 * one runner entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.ExtensionHost;

public sealed record RunnerManifest(
    string Version,
    string Wasmtime,
    int Protocol,
    IReadOnlyList<RunnerFile> Runners,
    RunnerFile Component,
    string? SourceStamp = null);

public sealed record RunnerFile(string File, string Sha256, string? Rid = null, long? Size = null);

public sealed record VerifiedRunnerArtifact(
    string ExecutablePath,
    string ManifestPath,
    RunnerManifest Manifest,
    RunnerFile Runner);
