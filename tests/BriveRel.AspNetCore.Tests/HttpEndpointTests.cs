/*
 * Tests the management HTTP routes of the host from TestHosts.StartAsync. It checks that each
 * route admits its policy's role and refuses another role. It checks that cancel and deploy act
 * for the tenant in the caller's claims and are recorded in an admin audit. It also checks that a
 * definition exported as BPMN XML can be imported back under another tenant. Callers are
 * HttpClients from TestHosts.Client, whose X-Roles and X-Tenant headers become claims, and error
 * bodies are JSON with a 'code' property.
 */
using System.Net;
using System.Text.Json;

namespace BriveRel.AspNetCore.Tests;

public class HttpEndpointTests
{
    [Theory]
    [InlineData("GET", "/mwf/instances", "WorkflowReader", "TaskAssignee")]
    [InlineData("POST", "/mwf/instances/x/cancel", "WorkflowOperator", "WorkflowReader")]
    [InlineData("POST", "/mwf/definitions/deploy", "WorkflowAdmin", "WorkflowOperator")]
    [InlineData("GET", "/mwf/tasks", "TaskAssignee", "WorkflowReader")]
    public async Task Each_route_demands_its_policy_roles(string method, string path, string allowed, string denied)
    {
        await using var app = await StartAsync();
        // This is a local factory because an HttpRequestMessage can be sent only once; each send
        // gets a fresh message with an empty JSON body.
        HttpRequestMessage Request() => new(new(method), path) { Content = JsonContent.Create(new { }) };

        // The allowed role may still fail for other reasons, such as the unknown instance x, so
        // only Forbidden is ruled out.
        Assert.NotEqual(HttpStatusCode.Forbidden, (await app.Client(allowed).SendAsync(Request())).StatusCode);
        await AssertErrorAsync(await app.Client(denied).SendAsync(Request()), HttpStatusCode.Forbidden, "MWF_FORBIDDEN");
    }

    [Fact]
    public async Task Cancel_and_deploy_act_for_the_claimed_tenant_and_the_audit_lists_newest_first()
    {
        await using var app = await StartAsync();
        var admin = app.Client("WorkflowAdmin");
        var id = await app.StartAsync(Step(WorkflowStepKind.Signal, "go"));

        // The admin's tenant claim is acme, so asking for tenant beta in the query is refused.
        await AssertErrorAsync(await admin.GetAsync("/mwf/instances?tenant=beta"), HttpStatusCode.Forbidden, "MWF_FORBIDDEN");
        // An empty JSON object is not a valid deploy request, so it gives a 400 with the
        // invalid-definition code.
        await AssertErrorAsync(await admin.PostAsJsonAsync("/mwf/definitions/deploy", new { }), HttpStatusCode.BadRequest, "MWF_INVALID_DEFINITION");
        (await admin.PostAsJsonAsync("/mwf/definitions/deploy", new DeployDefinitionRequest(Definition()))).EnsureSuccessStatusCode();
        (await admin.PostAsync($"/mwf/instances/{id.Value}/cancel?reason=done", null)).EnsureSuccessStatusCode();
        // Cancelling an id that was never started gives a 404.
        await AssertErrorAsync(await admin.PostAsync("/mwf/instances/unknown/cancel", null), HttpStatusCode.NotFound, "MWF_INSTANCE_NOT_FOUND");

        await app.WaitForAsync(id, instance => instance.Status == WorkflowInstanceStatus.Canceled);
        // The audit holds only two entries, so the rejected deploy and the failed calls are not
        // recorded. The cancel, with reason 'done' as payload, comes before the deploy even though
        // the deploy ran first, so the newest entry is listed first; limit=1 keeps just one entry.
        var audit = (await admin.GetFromJsonAsync<AdminAuditEvent[]>("/mwf/audit"))!;
        Assert.Equal([("CancelInstance", "done"), ("DeployDefinition", "{\"WorkflowId\":{\"Value\":\"order\"},\"Version\":1}")], audit.Select(a => (a.Action, a.PayloadJson)));
        Assert.Single((await admin.GetFromJsonAsync<AdminAuditEvent[]>("/mwf/audit?limit=1"))!);
    }

    [Fact]
    public async Task Bpmn_export_then_import_gives_back_the_same_definition_under_the_callers_tenant()
    {
        await using var app = await StartAsync();
        // There is one step of each kind, with durations on the human task and the timer, so the
        // round trip must carry every kind and both durations.
        var definition = Definition(
            Step(WorkflowStepKind.Activity, "charge"),
            Step(WorkflowStepKind.HumanTask, "review", TimeSpan.FromHours(1)),
            Step(WorkflowStepKind.Signal, "paid"),
            Step(WorkflowStepKind.Timer, "cool", TimeSpan.FromSeconds(5)));
        // The definition is saved straight to the store for acme; Code returns null when the
        // result is not an error.
        Assert.Null(Code(await app.Get<IWorkflowDefinitionStore>().SaveAsync(Acme, definition, default)));

        // It is exported by a reader of acme and imported by an admin of beta, and the import is
        // expected to be stored under the importer's tenant.
        var xml = await app.Client("WorkflowReader").GetStringAsync("/mwf/definitions/order/1/bpmn");
        (await app.Client("WorkflowAdmin", "beta").PostAsync("/mwf/definitions/bpmn", new StringContent(xml))).EnsureSuccessStatusCode();

        var stored = (await app.Get<IWorkflowDefinitionStore>().LoadAsync(new("beta"), new("order"), 1, default)).GetValue();
        // After the round trip only the tenant may differ, and the steps must match one for one.
        Assert.Equal(definition.Metadata with { TenantId = new("beta") }, stored.Metadata);
        Assert.Equal(definition.Steps, stored.Steps);
        // Renaming userTask elements to scriptTask produces XML that the import refuses with
        // MWF_INVALID_BPMN.
        await AssertErrorAsync(await app.Client("WorkflowAdmin").PostAsync("/mwf/definitions/bpmn", new StringContent(xml.Replace("userTask", "scriptTask"))), HttpStatusCode.BadRequest, "MWF_INVALID_BPMN");
    }

    /// <summary>
    /// Checks the status, then reads the JSON body's 'code'; GetProperty throws if the body has no
    /// such property.
    /// </summary>
    private static async Task AssertErrorAsync(HttpResponseMessage response, HttpStatusCode status, string code)
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Equal(code, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }
}
