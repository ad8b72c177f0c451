/*
 * Stand-in for the AI suggestion service, started with --urls. POST /api/AiSuggestion reads the
 * request JSON; without a bearer token it answers 401. The real service also decides licences,
 * and no client key is licensed here, so every other request is refused: 200 with a licence
 * notice and a status naming the client key, the target language and the text it was asked to
 * translate, and no translation.
 */
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/AiSuggestion", (HttpRequest httpRequest, JsonElement request) =>
{
    var plainNames = new JsonSerializerOptions();
    if (!httpRequest.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal))
    {
        return Results.Json(new { AiStatus = "Unauthorized: a bearer token is required." }, plainNames, statusCode: 401);
    }

    var clientKey = request.TryGetProperty("Clientkey", out var key) ? key.GetString() : null;
    var language = request.TryGetProperty("Language", out var target) ? target.GetString() : null;
    var prompt = request.TryGetProperty("Text", out var text) ? text.GetString() ?? "" : "";
    // The prompt's first line is the instruction; the text to translate follows the blank line.
    var separator = prompt.IndexOf("\r\n\r\n", StringComparison.Ordinal);
    var input = separator < 0 ? prompt : prompt[(separator + 4)..];
    var status = $"No licence for client key '{clientKey}': not translated to {language}: {input}";
    return Results.Json(new
    {
        Text = (string?)null,
        Reset = false,
        OpenResult = false,
        LicenseHtml = $"<p>{status}</p>",
        AiStatus = status
    }, plainNames);
});

app.Run();
