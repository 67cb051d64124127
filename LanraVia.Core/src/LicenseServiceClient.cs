using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// Client of the licensing service: two calls, made on request.
/// Activation returns a signed token that can then be verified on its own.
/// <para>
/// When the service is unreachable it has no effect: an already signed activation keeps
/// verifying locally indefinitely, because the signature is checked offline.
/// </para>
/// </summary>
public sealed class LicenseServiceClient
{
    /// <summary>Address of the production service.</summary>
    public static readonly Uri ProductionUrl = new("https://licenses.example");

    readonly HttpClient http;

    public LicenseServiceClient(Uri? baseUrl = null, HttpClient? client = null)
    {
        // Defaults to production; the injectable client and URL allow other endpoints.
        BaseUrl = baseUrl ?? ProductionUrl;
        http = client ?? Http.Shared;
    }

    public Uri BaseUrl { get; }

    /// <summary>
    /// Activates the license on the device and returns its signed token.
    /// The service refuses when the license is not paid, expired or at its device limit;
    /// in each case it shows a distinct error, so the assistance desk knows what to
    /// answer to the customer.
    /// </summary>
    public async Task<string> ActivateAsync(string key, string device, string deviceName,
                                            CancellationToken cancellation = default)
    {
        // A null deviceName is sent as an empty string, so the body always has the three fields.
        var answer = await PostAsync("api/activate",
            new Dictionary<string, string> { ["key"] = key, ["device"] = device, ["name"] = deviceName ?? "" },
            cancellation).ConfigureAwait(false);

        try
        {
            // A success body without a string "token" field, or that is not a JSON object, is
            // reported as ServiceUnexpected.
            if (JsonNode.Parse(answer) is JsonObject json && J.GetStr(json, "token") is { } token) return token;
        }
        catch (System.Text.Json.JsonException) { /* trattata sotto come contenuto inatteso */ }
        throw CoreException.Of(ErrorCode.ServiceUnexpected);
    }

    /// <summary>
    /// Frees the seat of the device just uninstalled — so that another Mac can take
    /// it without waiting for the service's manual intervention.
    /// </summary>
    public Task DeactivateAsync(string key, string device, CancellationToken cancellation = default) =>
        PostAsync("api/deactivate",
            new Dictionary<string, string> { ["key"] = key, ["device"] = device }, cancellation);

    async Task<byte[]> PostAsync(string path, Dictionary<string, string> body, CancellationToken cancellation)
    {
        // Trailing slashes are trimmed so a base URL with or without one gives a single slash
        // before the path.
        var url = new Uri(BaseUrl.AbsoluteUri.TrimEnd('/') + "/" + path);

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new ByteArrayContent(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(body)),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        // Linked source: the 20-second limit and the caller's cancellation both cancel the
        // request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));

        HttpResponseMessage response;
        byte[] answer;
        try
        {
            // A cancellation by the caller also surfaces as TaskCanceledException and is reported
            // as ServiceUnreachable.
            response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            answer = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
        }
        // Any transport problem — DNS, TLS, timeout, connection — is the same for the customer:
        // it can try again, and the code says no more than that.
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
        { throw CoreException.Of(ErrorCode.ServiceUnreachable); }

        // The response is disposed only after the body has been read to bytes; the body array
        // outlives it.
        using (response)
        {
            var status = (int)response.StatusCode;
            // Any 2xx status counts as success, whatever the body holds.
            if (status >= 200 && status < 300) return answer;

            // The body can contain a specific code, or nothing readable at all.
            string? code = null;
            // Default to 0 when the service omits the counts, so the seats error always carries
            // two numbers.
            var used = 0;
            var seats = 0;
            try
            {
                if (JsonNode.Parse(answer) is JsonObject json)
                {
                    code = J.GetStr(json, "code");
                    used = J.GetInt(json, "used") ?? 0;
                    seats = J.GetInt(json, "seats") ?? 0;
                }
            }
            catch (System.Text.Json.JsonException) { /* vince il codice generico sotto */ }

            // The one case that goes back to the customer explicitly, so that a seat can be freed.
            if (code == "seats") throw CoreException.Of(ErrorCode.ServiceSeatsExhausted, (used, seats));
            // Example: a 500 with an unreadable body gives ServiceRejected with "http-500"; a
            // readable "code" field is passed on instead.
            throw CoreException.Of(ErrorCode.ServiceRejected, code ?? "http-" + status.ToString(CultureInfo.InvariantCulture));
        }
    }
}
