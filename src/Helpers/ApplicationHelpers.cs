/*
 * Serilog enrichment extension that stamps every log event with the Kubernetes node name, pod
 * namespace, pod name and pod IP from environment variables, using placeholder text when a
 * variable is unset.
 */
using Serilog;
using Serilog.Configuration;

namespace dalrimex.Core.Helpers;

public static class ApplicationHelpers
{
    public static LoggerConfiguration WithKubernetesProperties(this LoggerEnrichmentConfiguration enrich) =>
        enrich.WithProperty("NODE_NAME", Environment.GetEnvironmentVariable("NODE_NAME") ?? "NoNodeName")
            .Enrich.WithProperty("POD_NAMESPACE", Environment.GetEnvironmentVariable("POD_NAMESPACE") ?? "NoPodNamespace")
            .Enrich.WithProperty("POD_NAME", Environment.GetEnvironmentVariable("POD_NAME") ?? "NoPodName")
            .Enrich.WithProperty("POD_IP", Environment.GetEnvironmentVariable("POD_IP") ?? "NoPodIp");
}
