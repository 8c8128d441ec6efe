/*
 * Decides whether an extension operation is allowed, running checks in a fixed order over optional
 * declaration, grant, policy and operation objects. It returns the first failing check's code, or
 * allow when every check passes. A production policy that also sets localTrusted is refused even
 * before a missing declaration is reported.
 */
using System;
using System.Text.Json;
namespace Dramenex.Contracts.Extensions;
public static class ExtensionPermissionPolicy
{
 public static ExtensionContractDiagnostic Evaluate(JsonElement input)
 {bool hasDecl=input.TryGetProperty("declaration",out var decl),hasGrant=input.TryGetProperty("grant",out var grant),hasPolicy=input.TryGetProperty("policy",out var pol),hasOpT=input.TryGetProperty("operation",out var op);
 bool prod=hasPolicy&&pol.TryGetProperty("production",out var p)&&p.ValueKind==JsonValueKind.True,local=hasPolicy&&pol.TryGetProperty("localTrusted",out var lt)&&lt.ValueKind==JsonValueKind.True;
 if(prod&&local)return new(false,"local_trusted_forbidden");
 if(!hasDecl)return new(false,"missing_declaration");
 if(!hasGrant)return new(false,"missing_grant");
 bool hasDd=decl.TryGetProperty("digest",out var dd),hasGd=grant.TryGetProperty("digest",out var gd);
 // Digests must be on both or neither. A declaration digest with no grant digest gives
 // changed_digest, and two present digests must match exactly.
 if(hasDd!=hasGd||(hasDd&&dd.GetString()!=gd.GetString()))return new(false,"changed_digest");
 bool hasDp=decl.TryGetProperty("placement",out var dp),hasGp=grant.TryGetProperty("placement",out var gp);
 if(hasDp!=hasGp||(hasDp&&dp.GetString()!=gp.GetString()))return new(false,"target_placement");
 if(hasPolicy&&pol.TryGetProperty("trustTier",out var tier)&&tier.GetString()=="restricted")return new(false,"trust_restriction");
 // This runs only when the operation names a host, which must equal an entry of
 // declaration.scope.hosts. A missing scope or hosts list denies it.
 if(hasOpT&&op.TryGetProperty("host",out var host)&&(!decl.TryGetProperty("scope",out var scope)||!scope.TryGetProperty("hosts",out var hosts)||!HostAllowed(host.GetString(),hosts)))return new(false,"scope_mismatch");
 // A redirect is allowed only when scope.redirects is present and true.
 if(hasOpT&&op.TryGetProperty("redirect",out var red)&&red.ValueKind==JsonValueKind.True&&(!decl.TryGetProperty("scope",out var s)||!s.TryGetProperty("redirects",out var rd)||rd.ValueKind!=JsonValueKind.True))return new(false,"redirect");
 // An id containing an asterisk is denied; as the last check, earlier codes take precedence.
 if(decl.TryGetProperty("id",out var id)&&(id.GetString()?.Contains('*')??false))return new(false,"wildcard");
 return new(true,"allow");}
 /// <summary>
 /// Case-sensitive exact match; a null host or a non-array hosts value never matches.
 /// </summary>
 private static bool HostAllowed(string? host,JsonElement hosts){if(host==null||hosts.ValueKind!=JsonValueKind.Array)return false;foreach(var h in hosts.EnumerateArray())if(h.GetString()==host)return true;return false;}
}
