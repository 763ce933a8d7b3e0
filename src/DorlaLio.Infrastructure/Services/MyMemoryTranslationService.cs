/*
 * Translates Arabic text to English through the MyMemory public API, with Google's translate
 * endpoint as a fallback per chunk. If both fail, the original chunk is returned. ShouldTranslate
 * gates the work on the share of Arabic characters. Text longer than MaxChunkLength is split near
 * spaces by ChunkText, translated chunk by chunk in order, and rejoined with spaces. HTTP or
 * parsing failures are logged as warnings and never thrown to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.Infrastructure.Services;

public class MyMemoryTranslationService : IContentTranslationService
{
    /// <summary>
    /// Texts up to this length go out in a single request; longer ones are chunked.
    /// </summary>
    private const int MaxChunkLength = 450;

    private readonly HttpClient _http;
    private readonly ILogger<MyMemoryTranslationService> _logger;

    public MyMemoryTranslationService(HttpClient http, ILogger<MyMemoryTranslationService> logger)
    {
        _http = http;
        _logger = logger;
    }

    public bool ShouldTranslate(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Counts characters in the Arabic block U+0600–U+06FF and requires at least one eighth of
        // the length, with a minimum of 1. A 40-character text needs 5 such characters, and a
        // 5-character text needs 1.
        var arabic = text.Count(c => c >= '\u0600' && c <= '\u06FF');
        return arabic >= Math.Max(1, text.Length / 8);
    }

    public async Task<string> TranslateToEnglishAsync(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;
        if (!ShouldTranslate(text))
            return text;

        if (text.Length <= MaxChunkLength)
            return await TranslateChunkAsync(text, cancellationToken);

        var chunks = ChunkText(text, MaxChunkLength);
        var translated = new List<string>(chunks.Count);
        foreach (var chunk in chunks)
            translated.Add(await TranslateChunkAsync(chunk, cancellationToken));
        // Chunks are trimmed at split points, so a single space restores the word gap.
        return string.Join(" ", translated);
    }

    private async Task<string> TranslateChunkAsync(string text, CancellationToken cancellationToken)
    {
        var fromMyMemory = await TryMyMemoryAsync(text, cancellationToken);
        // MyMemory can put a warning message in the translation field, which is treated as a
        // failure here.
        if (!string.IsNullOrWhiteSpace(fromMyMemory) && !fromMyMemory.Contains("MYMEMORY WARNING", StringComparison.OrdinalIgnoreCase))
            return fromMyMemory;

        var fromGoogle = await TryGoogleAsync(text, cancellationToken);
        return fromGoogle ?? text;
    }

    private async Task<string?> TryMyMemoryAsync(string text, CancellationToken cancellationToken)
    {
        try
        {
            var url =
                $"https://api.mymemory.translated.net/get?q={Uri.EscapeDataString(text)}&langpair=ar|en";
            // The text is URL-escaped, and langpair fixes the direction as Arabic to English.
            var result = await _http.GetFromJsonAsync<MyMemoryResponse>(url, cancellationToken);
            return result?.ResponseData?.TranslatedText?.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MyMemory translation failed");
            return null;
        }
    }

    private async Task<string?> TryGoogleAsync(string text, CancellationToken cancellationToken)
    {
        try
        {
            var url =
                $"https://translate.googleapis.com/translate_a/single?client=gtx&sl=ar&tl=en&dt=t&q={Uri.EscapeDataString(text)}";
            await using var stream = await _http.GetStreamAsync(url, cancellationToken);
            using var json = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // The first root element is an array of segments whose first item is translated text,
            // and the segments are concatenated. Any other response shape throws, which is caught
            // and yields null.
            return string.Concat(json.RootElement[0].EnumerateArray().Select(segment => segment[0].GetString())).Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Google translate fallback failed");
            return null;
        }
    }

    private static List<string> ChunkText(string text, int maxLength)
    {
        var chunks = new List<string>();
        var remaining = text.Trim();
        while (remaining.Length > maxLength)
        {
            // Searches backward from index maxLength for a space. A missing space (-1) or one
            // before the halfway point forces a hard cut at maxLength. For 1000 characters with a
            // space at 430, the first chunk holds 430 characters; with no spaces, it holds 450.
            var split = remaining.LastIndexOf(' ', maxLength);
            if (split < maxLength / 2)
                split = maxLength;
            chunks.Add(remaining[..split].Trim());
            remaining = remaining[split..].Trim();
        }

        if (remaining.Length > 0)
            chunks.Add(remaining);
        return chunks;
    }

    /// <summary>
    /// Models only the JSON fields of the MyMemory response that are read.
    /// </summary>
    private sealed class MyMemoryResponse
    {
        [JsonPropertyName("responseData")]
        public MyMemoryData? ResponseData { get; set; }
    }

    private sealed class MyMemoryData
    {
        [JsonPropertyName("translatedText")]
        public string? TranslatedText { get; set; }
    }
}
