using System.Xml;
using System.Xml.Linq;
using Velreza.Result;

namespace BriveRel.Sdk.CSharp;

public static class Bpmn20WorkflowExporter
{
    internal const string BpmnNs = "http://www.omg.org/spec/BPMN/20100524/MODEL";
    internal const string MwfNs = "urn:briverel:bpmn";

    public static Result<string> Export(WorkflowDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        XNamespace b = BpmnNs, m = MwfNs;
        var steps = definition.Steps;
        // Generated ids get a prefix no step id starts with: BPMN ids are unique per document.
        var p = "mwf_";
        while (steps.Any(s => s.Id.StartsWith(p, StringComparison.Ordinal))) p = "_" + p;
        var nodeIds = steps.Select(s => s.Id).Prepend(p + "start").Append(p + "end").ToList();

        var process = new XElement(b + "process",
            new XAttribute("id", definition.Metadata.WorkflowId.Value),
            new XAttribute(m + "version", definition.Metadata.Version),
            new XAttribute("isExecutable", "true"),
            new XElement(b + "startEvent", new XAttribute("id", nodeIds[0])),
            steps.Select(s => Node(b, m, s)),
            new XElement(b + "endEvent", new XAttribute("id", nodeIds[^1])),
            nodeIds.Skip(1).Select((target, i) => new XElement(b + "sequenceFlow",
                new XAttribute("id", $"{p}flow{i + 1}"),
                new XAttribute("sourceRef", nodeIds[i]),
                new XAttribute("targetRef", target))));

        var root = new XElement(b + "definitions",
            new XAttribute("xmlns", BpmnNs),
            new XAttribute(XNamespace.Xmlns + "mwf", MwfNs),
            new XAttribute("targetNamespace", MwfNs),
            process);
        return Result.Success(root.ToString());
    }

    private static XElement Node(XNamespace b, XNamespace m, WorkflowStep s)
    {
        var duration = s.Duration is { } d ? XmlConvert.ToString(d) : null;
        (string name, XElement? child) = s.Kind switch
        {
            WorkflowStepKind.Activity => ("serviceTask", null),
            WorkflowStepKind.HumanTask => ("userTask", null),
            WorkflowStepKind.Signal => ("intermediateCatchEvent", new XElement(b + "signalEventDefinition")),
            WorkflowStepKind.Timer => ("intermediateCatchEvent", new XElement(b + "timerEventDefinition",
                duration is null ? null : new XElement(b + "timeDuration", duration))),
            _ => throw new ArgumentOutOfRangeException(nameof(s), s.Kind, "Unknown step kind."),
        };
        // The SLA attribute goes on any non-timer step that has a Duration, so every Duration round-trips.
        var sla = s.Kind != WorkflowStepKind.Timer && duration is not null ? new XAttribute(m + "sla", duration) : null;
        return new XElement(b + name, new XAttribute("id", s.Id), new XAttribute("name", s.Name), sla, child);
    }
}
