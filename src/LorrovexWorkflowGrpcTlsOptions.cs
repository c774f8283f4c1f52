/*
 * Holds the gRPC TLS file paths and the client-certificate requirement, which can be filled from
 * environment variables.
 */
namespace BriveRel.AspNetCore;

public sealed class LorrovexWorkflowGrpcTlsOptions
{
    public string? ServerCertificatePath { get; set; }

    public string? ServerCertificateKeyPath { get; set; }

    public string? ClientCertificateAuthorityPath { get; set; }

    public bool RequireClientCertificate { get; set; }

    public static LorrovexWorkflowGrpcTlsOptions FromEnvironment()
    {
        // Any unset variable leaves its matching path null.
        return new LorrovexWorkflowGrpcTlsOptions
        {
            ServerCertificatePath = Environment.GetEnvironmentVariable("MWF_GRPC_TLS_CERT"),
            ServerCertificateKeyPath = Environment.GetEnvironmentVariable("MWF_GRPC_TLS_KEY"),
            ClientCertificateAuthorityPath = Environment.GetEnvironmentVariable("MWF_GRPC_TLS_CLIENT_CA"),
            RequireClientCertificate = string.Equals(
                Environment.GetEnvironmentVariable("MWF_GRPC_TLS_REQUIRE_CLIENT"),
                "1",
                StringComparison.Ordinal),
        };
    }
}
