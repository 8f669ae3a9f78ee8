// Stand-in: answers the licence server's routes in place of the real licence server, which cannot
// be reached here. It always refuses: settings, activation, validation, deactivation, install,
// trial and entitlement requests are answered unsuccessful and unlicensed, with a message and a
// code. The program points at it through MUSIC_CLEANER_LICENSE_BASE_URL.
using System.Text.Json;

namespace StandInServer;

public static partial class StandIn
{
    private const string LicensingRefusal = "This licence server is a local stand-in; it grants no licence and no trial.";

    static partial void MapLicensing(WebApplication app)
    {
        MapLicensingRoute(app, "/wp-json/cinch/v2/config", [], "config_unavailable",
            (message, code) => new { success = false, message, code });
        MapLicensingRoute(app, "/wp-json/cinch/v2/activate", ["email", "license_key"], "license_not_found",
            (message, code) => new { success = false, message, code });
        MapLicensingRoute(app, "/wp-json/cinch/v2/validate", ["email", "license_key"], "license_not_found",
            (message, code) => new { success = false, message, code });
        MapLicensingRoute(app, "/wp-json/cinch/v2/deactivate", ["email", "license_key"], "license_not_found",
            (message, code) => new { success = false, message, code });
        MapLicensingRoute(app, "/wp-json/cinch/v2/entitlement/status", [], "unlicensed",
            (message, code) => new { success = false, state = "unlicensed", licensed = false, message, code });
        MapLicensingRoute(app, "/wp-json/cinch/v1/trial/status", [], "trial_unavailable",
            (message, code) => new { success = false, used = 0, remaining = 0, limit = 0, message, code });
        MapLicensingRoute(app, "/wp-json/cinch/v1/trial/consume", ["count"], "trial_unavailable",
            (message, code) => new { success = false, used = 0, remaining = 0, limit = 0, message, code });
        MapLicensingRoute(app, "/wp-json/cinch/v1/install", [], "install_refused",
            (message, code) => new { success = false, message, code });
    }

    /// <summary>
    /// Every route takes a JSON object naming the product, app and device, plus the fields the route
    /// itself needs. A request missing any of them is answered 400 "invalid_request" listing them;
    /// a complete one is refused with 403 and the route's code.
    /// </summary>
    private static void MapLicensingRoute(
        WebApplication app,
        string path,
        string[] routeFields,
        string refusalCode,
        Func<string, string, object> reply)
    {
        app.MapPost(path, async (HttpRequest request) =>
        {
            var missing = await FindMissingLicensingFieldsAsync(request, ["product_code", "app_code", "machine_id", .. routeFields]);
            return missing.Count > 0
                ? Results.Json(reply($"Missing fields: {string.Join(", ", missing)}.", "invalid_request"), statusCode: StatusCodes.Status400BadRequest)
                : Results.Json(reply(LicensingRefusal, refusalCode), statusCode: StatusCodes.Status403Forbidden);
        });
    }

    private static async Task<List<string>> FindMissingLicensingFieldsAsync(HttpRequest request, string[] fields)
    {
        JsonElement body = default;
        try
        {
            body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body, cancellationToken: request.HttpContext.RequestAborted);
        }
        catch (JsonException)
        {
        }

        return fields
            .Where(field => body.ValueKind != JsonValueKind.Object
                || !body.TryGetProperty(field, out var value)
                || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                || (value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString())))
            .ToList();
    }
}
