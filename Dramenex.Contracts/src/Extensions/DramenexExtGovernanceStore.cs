using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
namespace Dramenex.Contracts.Extensions;
public sealed class DramenexExtGovernanceStore
{
  public List<(string Command,bool Declared,string Reason,int ExitCode,bool DiagnosticIgnored)> Invocations{get;}=new();
  /// <summary>
  /// A null storage name falls back to "brokered-memory", and the same name is handed to the CLI,
  /// gate and template-update store factories. File keys compare ordinally, so "a.json" and
  /// "A.json" are distinct entries.
  /// </summary>
  public DramenexExtGovernanceStore(string storage=null){Storage=storage??"brokered-memory";Cli=DramenexExtCli.CreateStore(Storage);Gate=DramenexExtLocalGate.CreateStore(Storage);Update=DramenexExtTemplateUpdate.CreateStore(Storage);Files=new(StringComparer.Ordinal);}
  public string Storage{get;} public DramenexExtCliStore Cli{get;} public DramenexExtLocalGateStore Gate{get;} public DramenexExtTemplateUpdateStore Update{get;} public Dictionary<string,string> Files{get;}
  /// <summary>
  /// TelemetryOptIn keeps no value of its own; reads and writes go straight through to the CLI
  /// store.
  /// </summary>
  public JsonObject ComposeCache{get;set;} public bool TelemetryOptIn{get=>Cli.TelemetryOptIn;set=>Cli.TelemetryOptIn=value;}
  /// <summary>
  /// Delegates to DramenexExtGovernance.Run, passing this store as the shared state.
  /// </summary>
  public DramenexExtCliResult Run(IEnumerable<string> argv,bool cancelled=false,object contractVersion=null)=>DramenexExtGovernance.Run(this,argv,cancelled,contractVersion);
}
