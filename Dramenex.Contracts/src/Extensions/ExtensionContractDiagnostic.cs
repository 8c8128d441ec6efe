/*
 * Carries one check result: an Ok flag plus optional code, pointer and message, each defaulting to
 * null.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public readonly record struct ExtensionContractDiagnostic(
    bool Ok,
    string? Code = null,
    string? Pointer = null,
    string? Message = null);
