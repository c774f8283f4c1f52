using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Velreza.Result;
using Velreza.Result.Errors;

namespace BriveRel.Sdk.CSharp;

public static class Bpmn20WorkflowImporter
{
    private static readonly XNamespace B = Bpmn20WorkflowExporter.BpmnNs;
    private static readonly XNamespace M = Bpmn20WorkflowExporter.MwfNs;

    public static Result<WorkflowDefinition> Import(string xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        XElement root;
        try
        {
            // The XML comes from HTTP requests: refuse DTDs (entity expansion).
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            root = XDocument.Load(reader).Root!;
        }
        catch (XmlException e)
        {
            return Fail($"Not well-formed XML: {e.Message}");
        }

        if (root.Name != B + "definitions" || root.Elements(B + "process").ToList() is not [var process]
            || (string?)process.Attribute("id") is not { Length: > 0 } workflowId)
        {
            return Fail("Expected <definitions> with one <process> that has an id.");
        }

        if (!int.TryParse((string?)process.Attribute(M + "version"), CultureInfo.InvariantCulture, out var version))
        {
            return Fail("Missing or bad mwf:version on <process>.");
        }

        var nodes = new Dictionary<string, XElement>();
        var next = new Dictionary<string, string>();
        foreach (var el in process.Elements())
        {
            var name = el.Name.Namespace == B ? el.Name.LocalName : "";
            if (name is "documentation" or "extensionElements")
            {
                continue;
            }

            var ok = name == "sequenceFlow"
                ? (string?)el.Attribute("sourceRef") is { } source && (string?)el.Attribute("targetRef") is { } target && next.TryAdd(source, target)
                : name is "startEvent" or "endEvent" or "serviceTask" or "userTask" or "intermediateCatchEvent"
                    && (string?)el.Attribute("id") is { } id && nodes.TryAdd(id, el);
            if (!ok)
            {
                return Fail($"Cannot map <{el.Name.LocalName}>: unsupported, a missing or duplicate id, or a second flow from one node.");
            }
        }

        if (nodes.Values.Where(n => n.Name == B + "startEvent").ToList() is not [var start])
        {
            return Fail("Expected exactly one startEvent.");
        }

        var steps = new List<WorkflowStep>();
        var current = (string)start.Attribute("id")!;
        var visited = new HashSet<string> { current };
        while (true)
        {
            if (!next.TryGetValue(current, out var id) || !nodes.TryGetValue(id, out var node))
            {
                return Fail($"The flow from '{current}' leads nowhere.");
            }

            if (!visited.Add(id))
            {
                return Fail($"The flow loops back to '{id}'.");
            }

            if (node.Name == B + "endEvent")
            {
                break;
            }

            if (ToStep(node, id) is not { } step)
            {
                return Fail($"Cannot map '{id}' to a step: bad kind, missing name or bad duration.");
            }

            steps.Add(step);
            current = id;
        }

        // Every node and flow must lie on the start-to-end path; otherwise content would be dropped silently.
        return visited.Count == nodes.Count && next.Count == visited.Count - 1
            ? Result.Success(new WorkflowDefinition(new WorkflowMetadata(new WorkflowId(workflowId), version, TenantId.Default), steps))
            : Fail("The process has nodes or flows off the path from start to end.");
    }

    private static WorkflowStep? ToStep(XElement node, string id)
    {
        var signal = node.Element(B + "signalEventDefinition");
        var timer = node.Element(B + "timerEventDefinition");
        WorkflowStepKind? kind = node.Name.LocalName switch
        {
            "serviceTask" => WorkflowStepKind.Activity,
            "userTask" => WorkflowStepKind.HumanTask,
            "intermediateCatchEvent" when signal is not null && timer is null => WorkflowStepKind.Signal,
            "intermediateCatchEvent" when timer is not null && signal is null => WorkflowStepKind.Timer,
            _ => null,
        };
        var text = timer is not null ? timer.Element(B + "timeDuration")?.Value : (string?)node.Attribute(M + "sla");
        try
        {
            return kind is { } k && (string?)node.Attribute("name") is { } name
                ? new WorkflowStep(id, k, name, text is null ? null : XmlConvert.ToTimeSpan(text.Trim()))
                : null;
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            return null;
        }
    }

    private static Result<WorkflowDefinition> Fail(string message) =>
        Result.Error<WorkflowDefinition>(new SimpleError(message, "MWF_INVALID_BPMN"));
}
