/*
 * Runs a gateway web app that hands out six-digit pairing codes and turns on remote access by
 * passing an activation code to a provisioning service. The endpoint lambdas capture and share
 * top-level locals: the current pairing, the gateway id and any accepted provisioning reply. The
 * refresh and activate endpoints replace the pairing and the reply. The records below describe
 * request and result shapes.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
// A missing PairingCodeMinutes key reads as 0, so each code would expire the moment it is made.
var codeLifetime = TimeSpan.FromMinutes(builder.Configuration.GetValue<double>("PairingCodeMinutes"));
var provisioningClient = new HttpClient { BaseAddress = new Uri(builder.Configuration["ProvisioningBaseUrl"]) };
var app = builder.Build();

// This id is made anew on each start, so the id sent to the provisioning service changes after a
// restart.
var gatewayId = Guid.NewGuid().ToString();
var pairing = NewPairing();
// Null until the provisioning service accepts an activation code.
GatewayProvisioningResponse remoteAccess = null;

app.MapGet("/api/local/pairing", () => pairing);
// The assignment's value is the new pairing, so the caller gets the code that replaced the old
// one.
app.MapPost("/api/local/pairing/refresh", () => pairing = NewPairing());
app.MapGet("/api/local/remote-access", () => new
{
    active = remoteAccess != null,
    gatewayId,
    remoteHostname = remoteAccess?.Hostname,
    remoteBaseUrl = remoteAccess?.RemoteBaseUrl
});
app.MapPost("/api/local/remote-access/activate", async (GatewayActivationRequest request) =>
{
    // PostAsJsonAsync uses web JSON defaults, so the body carries activationCode and gatewayId in
    // camel case.
    using var response = await provisioningClient.PostAsJsonAsync(
        "/api/gateway/activate",
        new { request.ActivationCode, gatewayId });
    var result = await response.Content.ReadFromJsonAsync<GatewayProvisioningResponse>();

    // Only an accepted reply is kept, and a refusal leaves any earlier activation in place. Either
    // way, the reply's hostname, message and flags are echoed to the caller.
    if (result.Ok)
    {
        remoteAccess = result;
    }

    return new
    {
        activated = result.Ok,
        gatewayId,
        remoteHostname = result.Hostname,
        remoteBaseUrl = result.RemoteBaseUrl,
        created = result.Created,
        message = result.Message
    };
});

app.Run();

// GetInt32 yields 0 to 999999 and D6 pads it to six digits, so 42 becomes "000042".
object NewPairing() => new
{
    code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"),
    expiresAtLocal = DateTimeOffset.Now.Add(codeLifetime),
    singleUse = true
};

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
