/*
 * Replaces the default authorization result handling so that denied requests get a JSON body
 * instead of a bare status code.
 */
using System.Text.Json;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;

namespace BriveRel.AspNetCore;

public sealed class LorrovexWorkflowForbiddenAuthorizationHandler : IAuthorizationMiddlewareResultHandler
{
    /// <summary>
    /// The framework's own handler, kept for outcomes not handled here.
    /// </summary>
    private readonly AuthorizationMiddlewareResultHandler _default = new();

    public async Task HandleAsync(
        RequestDelegate next,
        HttpContext context,
        AuthorizationPolicy policy,
        PolicyAuthorizationResult authorizeResult)
    {
        if (authorizeResult.Succeeded)
        {
            await next(context).ConfigureAwait(false);
            return;
        }

        // Challenged (unauthenticated) requests also get 403 rather than 401, with the body
        // {"error":"Access denied.","code":"MWF_FORBIDDEN"}.
        if (authorizeResult.Forbidden || authorizeResult.Challenged)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(
                JsonSerializer.Serialize(new { error = "Access denied.", code = "MWF_FORBIDDEN" }),
                context.RequestAborted).ConfigureAwait(false);
            return;
        }

        // Any other unsuccessful outcome falls through to the framework's default behaviour.
        await _default.HandleAsync(next, context, policy, authorizeResult).ConfigureAwait(false);
    }
}
