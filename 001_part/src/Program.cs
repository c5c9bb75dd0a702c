using System.Collections.Generic;

internal sealed record GatewayActivationRequest(string ActivationCode);

/// <summary>
/// Public setters let System.Text.Json fill this from a reply.
/// </summary>
internal sealed class GatewayProvisioningResponse
{
    public bool Ok { get; set; }

    public bool Created { get; set; }

    public string TunnelId { get; set; }

    public string Hostname { get; set; }

    public string RemoteBaseUrl { get; set; }

    public string TunnelToken { get; set; }

    public string Message { get; set; }
}

internal sealed record GatewayPairRequest(string Code);

internal sealed record GatewayMinerConfigRequest(List<GatewayMinerConfigItem> Miners);

internal sealed record GatewayMinerConfigItem(
    string Id,
    string Name,
    string IpAddress,
    string Type);

/// <summary>
/// Same fields as GatewayMinerConfigItem, yet a distinct record type, so one cannot be passed where
/// the other is expected.
/// </summary>
internal sealed record GatewayMinerDefinition(
    string Id,
    string Name,
    string IpAddress,
    string Type);

internal sealed record GatewayValidationResult(bool Success, string Message);

/// <summary>
/// Miner is typed as object, so callers must cast it before use.
/// </summary>
internal sealed record ConfiguredMinerReadResult(
    bool Success,
    GatewayMinerDefinition Device,
    object Miner,
    string ErrorMessage);

internal sealed record CloudflaredConnectorResult(bool Success, string Message);

internal sealed record ProcessExecutionResult(int ExitCode, string Output);
