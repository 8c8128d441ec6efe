using Dramenex.Agents.Magentic.Manager;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using MagenticPlanReviewRequest = Dramenex.Agents.Magentic.Models.MagenticPlanReviewRequest;
using MagenticPlanReviewResponse = Dramenex.Agents.Magentic.Models.MagenticPlanReviewResponse;

namespace Dramenex.Agents.Magentic;

/// <summary>
/// Builds a manager-led workflow: the orchestrator starts, sends each round to one participant and
/// gets its reply back; with plan review, plans go out through a request port and come back as a
/// MagenticPlanReviewResponse.
/// </summary>
public sealed class MagenticBuilder(IEnumerable<AIAgent> participants, AIAgent managerAgent)
{
    internal const string OrchestratorId = "magentic_orchestrator";
    internal const string PlanReviewPortId = "magentic_plan_review";

    /// <summary>When null, a StandardMagenticManager over the manager agent is used.</summary>
    public MagenticManagerBase? Manager { get; init; }

    /// <summary>Round limit of the default manager; a given Manager keeps its own limits.</summary>
    public int? MaxRoundCount { get; init; }

    public bool EnablePlanReview { get; init; }

    public Workflow Build()
    {
        var bindings = participants
            .Select(agent => (Agent: agent, Binding: agent.BindAsExecutor(new AIAgentHostOptions
            {
                ForwardIncomingMessages = true,
                ReassignOtherAgentsAsUsers = true
            })))
            .ToList();
        if (bindings.Count == 0)
        {
            throw new InvalidOperationException("Magentic requires at least one participant.");
        }

        var registrations = bindings
            .Select(item => new MagenticParticipantRegistration(
                item.Agent.Name ?? item.Binding.Id,
                item.Agent.Description ?? string.Empty,
                item.Binding.Id))
            .ToList();
        var manager = Manager ?? new StandardMagenticManager(managerAgent, maxRoundCount: MaxRoundCount);
        var orchestrator = new MagenticOrchestrator(
            OrchestratorId,
            manager,
            registrations,
            EnablePlanReview,
            EnablePlanReview ? PlanReviewPortId : null);

        var builder = new WorkflowBuilder(orchestrator);
        foreach (var (_, binding) in bindings)
        {
            builder.AddEdge(orchestrator, binding);
            builder.AddEdge(binding, orchestrator);
        }

        if (EnablePlanReview)
        {
            var port = RequestPort.Create<MagenticPlanReviewRequest, MagenticPlanReviewResponse>(PlanReviewPortId);
            builder.AddEdge(orchestrator, port);
            builder.AddEdge(port, orchestrator);
        }

        return builder.WithOutputFrom(orchestrator).Build();
    }
}
