// Stand-in for an outside OpenAI-compatible LLM provider: serves ChatCompletionsStandIn on the
// loopback port given as the first argument (0 or none: a free one), prints its base URL and runs
// until stdin closes or the process is stopped.
using Dramenex.Stubs.Llm;

var port = args.Length > 0 && int.TryParse(args[0], out var given) ? given : 0;
using var provider = new ChatCompletionsStandIn(port);
Console.WriteLine(provider.BaseUrl);
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
