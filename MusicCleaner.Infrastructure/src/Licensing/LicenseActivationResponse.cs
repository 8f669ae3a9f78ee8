/*
 * Plain result of a license activation attempt: a success flag, a message and a code, with empty
 * strings as defaults.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MusicCleaner.Infrastructure.Licensing;

public sealed class LicenseActivationResponse
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
}
