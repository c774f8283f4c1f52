/*
 * Parses BPMN XML into a WorkflowDefinition by walking sequence flows from the single startEvent
 * to an endEvent, turning each node in between into a step. A failure of any of the listed
 * exception types comes back as an MWF_INVALID_BPMN error instead of an exception.
 */
using System.Xml;
using System.Xml.Linq;
using Velreza.Result;
using Velreza.Result.Errors;
using static BriveRel.Sdk.CSharp.Bpmn20WorkflowExporter;

namespace BriveRel.Sdk.CSharp;

public static class Bpmn20WorkflowImporter
{
    public static Result<WorkflowDefinition> Import(string xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        try
        {
            var process = XDocument.Parse(xml).Root?.Element(Bpmn + "process") ?? throw new FormatException("The XML has no BPMN process.");
            // Every child that is not a flow is keyed by its id. A duplicate id throws
            // ArgumentException, and a child without an id throws ArgumentNullException, which is
            // also an ArgumentException.
            var nodes = process.Elements().Where(e => e.Name != Bpmn + "sequenceFlow").ToDictionary(e => (string)e.Attribute("id")!);
            // Keyed by source, so a node with two outgoing flows throws here; only a single linear
            // path is accepted.
            var next = process.Elements(Bpmn + "sequenceFlow").ToDictionary(f => (string)f.Attribute("sourceRef")!, f => (string)f.Attribute("targetRef")!);
            // Single throws InvalidOperationException when there is no startEvent or more than
            // one.
            var node = nodes.Values.Single(n => n.Name == Bpmn + "startEvent");
            var steps = new List<WorkflowStep>();
            // A node without an outgoing flow, or a flow to an unknown id, throws
            // KeyNotFoundException.
            while ((node = nodes[next[(string)node.Attribute("id")!]]).Name != Bpmn + "endEvent")
            {
                // Guards against cycles, since a path can hold no more steps than there are nodes.
                // With nodes start, a, b and end and the flow a to b to a, adding a fifth step
                // throws.
                steps.Add(steps.Count < nodes.Count ? ToStep(node) : throw new FormatException("The flow loops."));
            }

            // A missing or non-integer mwf:version throws. The tenant is always TenantId.Default
            // and is not read from the XML.
            var metadata = new WorkflowMetadata(new WorkflowId((string)process.Attribute("id")!), (int)process.Attribute(Mwf + "version")!, TenantId.Default);
            return Result.Success(new WorkflowDefinition(metadata, steps));
        }
        catch (Exception ex) when (ex is XmlException or FormatException or OverflowException or ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            return Result.Error<WorkflowDefinition>(new SimpleError($"Invalid BPMN: {ex.Message}", "MWF_INVALID_BPMN"));
        }
    }

    private static WorkflowStep ToStep(XElement node)
    {
        var timer = node.Element(Bpmn + "timerEventDefinition");
        // The timer definition is checked first, so an event carrying both definitions becomes a
        // Timer step.
        var kind = node.Name.LocalName switch
        {
            "serviceTask" => WorkflowStepKind.Activity,
            "userTask" => WorkflowStepKind.HumanTask,
            "intermediateCatchEvent" when timer is not null => WorkflowStepKind.Timer,
            "intermediateCatchEvent" when node.Element(Bpmn + "signalEventDefinition") is not null => WorkflowStepKind.Signal,
            _ => throw new FormatException($"Cannot map <{node.Name.LocalName}> '{node.Attribute("id")?.Value}'."),
        };
        // The duration comes from a timer's timeDuration, or else from the mwf:sla attribute.
        // XmlConvert reads an xsd:duration, for example PT1H30M as 90 minutes, and a missing name
        // becomes empty.
        var duration = (string?)timer?.Element(Bpmn + "timeDuration") ?? (string?)node.Attribute(Mwf + "sla");
        return new WorkflowStep((string)node.Attribute("id")!, kind, (string?)node.Attribute("name") ?? "", duration is null ? null : XmlConvert.ToTimeSpan(duration));
    }
}
