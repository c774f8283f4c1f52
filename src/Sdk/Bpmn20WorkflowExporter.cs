/*
 * Serializes a WorkflowDefinition to a BPMN 2.0 XML string that Bpmn20WorkflowImporter reads back.
 * Each step kind maps to one BPMN element, and the step order becomes a chain of sequence flows.
 */
using System.Xml;
using System.Xml.Linq;
using Velreza.Result;

namespace BriveRel.Sdk.CSharp;

// startEvent, one node per step linked by sequenceFlows, endEvent; the version and a user task's SLA are extension attributes.
public static class Bpmn20WorkflowExporter
{
    internal static readonly XNamespace Bpmn = "http://www.omg.org/spec/BPMN/20100524/MODEL";
    internal static readonly XNamespace Mwf = "urn:briverel:bpmn";

    public static Result<string> Export(WorkflowDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Start, end and flow ids take a prefix that no step id starts with, so ids stay unique.
        var prefix = "mwf_";
        // Example: a step id "mwf_check" makes the prefix "_mwf_"; if "_mwf_x" also exists, it
        // grows to "__mwf_".
        while (definition.Steps.Any(step => step.Id.StartsWith(prefix, StringComparison.Ordinal)))
        {
            prefix = "_" + prefix;
        }

        // ids holds start, then the step ids in order, then end, and flow i links ids[i] to
        // ids[i+1]. For steps a and b this gives mwf_flow0 from mwf_start to a, mwf_flow1 from a
        // to b, and mwf_flow2 from b to mwf_end.
        var ids = definition.Steps.Select(step => step.Id).Prepend(prefix + "start").Append(prefix + "end").ToList();
        var process = new XElement(
            Bpmn + "process",
            new XAttribute("id", definition.Metadata.WorkflowId.Value),
            new XAttribute(Mwf + "version", definition.Metadata.Version),
            new XElement(Bpmn + "startEvent", new XAttribute("id", ids[0])),
            definition.Steps.Select(ToNode),
            new XElement(Bpmn + "endEvent", new XAttribute("id", ids[^1])),
            ids.Skip(1).Select((target, i) => new XElement(
                Bpmn + "sequenceFlow",
                new XAttribute("id", $"{prefix}flow{i}"),
                new XAttribute("sourceRef", ids[i]),
                new XAttribute("targetRef", target))));
        return Result.Success(new XElement(Bpmn + "definitions", new XAttribute(XNamespace.Xmlns + "mwf", Mwf), process).ToString());
    }

    private static XElement ToNode(WorkflowStep step)
    {
        // XmlConvert writes an xsd:duration, for example 90 minutes as PT1H30M. With no duration,
        // the sla attribute or timeDuration element is left out.
        var duration = step.Duration is { } value ? XmlConvert.ToString(value) : null;
        // Any kind other than Activity, HumanTask and Signal becomes a timer catch event. An
        // Activity's duration is not written.
        var (name, content) = step.Kind switch
        {
            WorkflowStepKind.Activity => ("serviceTask", null),
            WorkflowStepKind.HumanTask => ("userTask", duration is null ? null : new XAttribute(Mwf + "sla", duration)),
            WorkflowStepKind.Signal => ("intermediateCatchEvent", new XElement(Bpmn + "signalEventDefinition")),
            _ => ("intermediateCatchEvent", (object?)new XElement(Bpmn + "timerEventDefinition", duration is null ? null : new XElement(Bpmn + "timeDuration", duration))),
        };
        return new XElement(Bpmn + name, new XAttribute("id", step.Id), new XAttribute("name", step.Name), content);
    }
}
