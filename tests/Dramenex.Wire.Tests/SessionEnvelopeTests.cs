using System.Text.Json;
using Dramenex.Wire;
using Xunit;

public class SessionEnvelopeTests
{
    [Fact]
    public void EnvelopeRoundTripsThroughWireJsonKeepingUnknownFields()
    {
        var envelope = SessionEnvelopeFactory.Create(SessionRole.Agent, new SessionTextEvent("hi"), turnId: "t1", agentId: "main");
        // Envelope ids are generated as cuids.
        Assert.True(CuidLite.IsCuid(envelope.Id));

        var json = WireJson.Serialize(envelope);
        Assert.Contains("\"role\":\"agent\"", json);
        Assert.Contains("\"t\":\"text\"", json);

        var back = WireJson.Deserialize<SessionEnvelope>(json)!;
        Assert.Equal(envelope.Id, back.Id);
        Assert.Equal("t1", back.Turn);
        Assert.Equal("hi", Assert.IsType<SessionTextEvent>(back.Ev).Text);

        // An event kind this reader doesn't know falls back to SessionEvent and keeps its fields.
        var future = json.Replace("\"t\":\"text\",\"text\":\"hi\"", "\"t\":\"future-kind\",\"extra\":42");
        var read = WireJson.Deserialize<SessionEnvelope>(future)!;
        Assert.Equal(typeof(SessionEvent), read.Ev.GetType());
        Assert.Equal(42, read.Ev.ExtensionData!["extra"].GetInt32());
        // Unknown fields are kept in ExtensionData and written back out on serialize.
        Assert.Contains("\"extra\":42", WireJson.Serialize(read));
    }

    [Fact]
    public void AgentOnlyEventsAndBadSubagentsAreRefused()
    {
        // A stop event is allowed only for the agent role.
        Assert.Throws<InvalidEnvelopeException>(() => SessionEnvelopeFactory.Create(SessionRole.User, new SessionStopEvent()));
        // A subagent id must be a cuid.
        Assert.Throws<InvalidEnvelopeException>(() => SessionEnvelopeFactory.Create(SessionRole.Agent, new SessionTextEvent("x"), subagent: "Not-A-Cuid"));
        // An unknown role string fails deserialization instead of mapping to a default role.
        Assert.Throws<JsonException>(() => WireJson.Deserialize<SessionEnvelope>("{\"id\":\"a1\",\"time\":1,\"role\":\"robot\",\"ev\":{\"t\":\"text\",\"text\":\"x\"}}"));
    }
}
