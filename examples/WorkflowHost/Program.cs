// Example host: authentication, Kestrel and starting instances; no more.
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using BriveRel.Activities;
using BriveRel.AspNetCore;
using BriveRel.Runtime;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;

// Builds an example web host: picks the workflow store from the Workflow settings, listens on
// loopback with an HTTP/1 port and an HTTP/2 gRPC port that can add TLS and client certificates,
// registers an "annotate" activity, builds a principal from request headers and maps a start
// endpoint beside the library's endpoints.
var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("Workflow");
var databasePath = settings["DatabasePath"] ?? "workflow.db";
builder.Services.AddLorrovexWorkflow(workflow =>
{
    // Any Persistence value other than the two names, or none at all, leaves the builder
    // unchanged; the discard only consumes the switch result.
    _ = settings["Persistence"] switch
    {
        "LorrovexDocs" => workflow.UseLorrovexDocsPersistence(databasePath),
        "LorrovexDb" => workflow.UseLorrovexDbPersistence(databasePath),
        _ => workflow,
    };
    workflow.UseTimerWheel();
});
builder.Services.AddLorrovexWorkflowAuthorization().AddLorrovexWorkflowGrpc().AddLorrovexWorkflowRoboticoOutbox();

var tls = LorrovexWorkflowGrpcTlsOptions.FromEnvironment();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, settings.GetValue("HttpPort", 5080), listen => listen.Protocols = HttpProtocols.Http1);
    kestrel.Listen(IPAddress.Loopback, settings.GetValue("GrpcPort", 5081), listen =>
    {
        listen.Protocols = HttpProtocols.Http2;
        // Without a server certificate path the gRPC port serves plain HTTP/2 and never asks for
        // client certificates.
        if (tls.ServerCertificatePath is not null)
        {
            listen.UseHttps(X509Certificate2.CreateFromPemFile(tls.ServerCertificatePath, tls.ServerCertificateKeyPath), https =>
            {
                if (tls.RequireClientCertificate)
                {
                    // The authority file is read once while Kestrel is configured, not on each
                    // connection.
                    var authority = X509CertificateLoader.LoadCertificateFromFile(tls.ClientCertificateAuthorityPath!);
                    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                    https.ClientCertificateValidation = (certificate, _, _) =>
                    {
                        using var chain = new X509Chain();
                        // Only chains that end at that authority are trusted, the machine store is
                        // ignored and revocation is not looked up; a false Build result rejects
                        // the client.
                        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                        chain.ChainPolicy.CustomTrustStore.Add(authority);
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        return chain.Build(certificate);
                    };
                }
            });
        }
    });
});

var app = builder.Build();
// The activity parses its input and nests it, so {"a":1} yields {"annotated":{"a":1}}; input that
// does not parse throws, which ExecuteActivityAsync turns into an error result.
app.Services.GetRequiredService<LocalActivityHost>().Register("annotate", (input, _) =>
    Task.FromResult(new JsonObject { ["annotated"] = JsonNode.Parse(input) }.ToJsonString()));

// Stand-in for the host's authentication, for trying the example: X-User, X-Roles and X-Tenant.
app.Use((context, next) =>
{
    var headers = context.Request.Headers;
    // Without a non-empty X-User the request stays anonymous, and the endpoints that require
    // authorization refuse it.
    if (headers["X-User"].ToString() is { Length: > 0 } name)
    {
        // X-Roles is split on commas with blank entries dropped, so " ops, ,admin" gives the roles
        // ops and admin; the tenant claim is added even when X-Tenant is absent, as an empty
        // string.
        var claims = headers["X-Roles"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(role => new Claim(ClaimTypes.Role, role))
            .Append(new Claim(ClaimTypes.Name, name))
            .Append(new Claim("tenant", headers["X-Tenant"].ToString()));
        context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Header"));
    }

    return next(context);
});
app.UseAuthorization();

// The int constraint keeps non-numeric versions from matching this route; tenant is bound from the
// query string.
app.MapPost("/start/{workflowId}/{version:int}", async (
    string workflowId, int version, HttpRequest request, IWorkflowRuntime runtime, IWorkflowTenantAccessor tenants, ClaimsPrincipal user, string? tenant) =>
{
    var tenantId = tenants.Resolve(user, tenant);
    if (tenantId.IsError(out var error))
    {
        return Results.Json(new { error = error.Message, code = error.Code }, statusCode: StatusCodes.Status403Forbidden);
    }

    var input = await new StreamReader(request.Body).ReadToEndAsync();
    // An empty body starts the instance with null input rather than an empty string.
    var started = await runtime.StartAsync(tenantId.GetValue(), new(workflowId), version, input.Length == 0 ? null : input, default);
    return started.IsError(out error)
        ? Results.Json(new { error = error.Message, code = error.Code }, statusCode: StatusCodes.Status400BadRequest)
        : Results.Ok(new { instanceId = started.GetValue().Value });
}).RequireAuthorization("WorkflowOperator");

app.MapLorrovexWorkflowManagementEndpoints();
app.MapGrpcActivityWorkerEndpoints();
app.MapLorrovexWorkflowGrpc();
app.Run();
