/*
 * Serves a small HTML page per tournament with Open Graph and Twitter card meta tags, so link
 * crawlers can build a preview. The same page sends browsers on to the tournament page with a
 * script redirect and a plain link. Tournament loads the tournament, picks Arabic or English from
 * lang, builds a capped description through BuildDescription, FormatDateRange and FirstSentence,
 * and makes the image URL absolute. Interpolated values pass through Esc for HTML or JsStr for the
 * script, and a failed lookup falls back to a minimal page that still redirects.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;

namespace DorlaLio.API.Controllers;

/// <summary>
/// روابط مشاركة بمعاينة فيسبوك/واتساب (og:image).
/// </summary>
[ApiController]
[Route("api/share")]
[AllowAnonymous]
public class ShareController : ControllerBase
{
    /// <summary>
    /// Collapses any run of whitespace to one space; it is shared by FirstSentence and
    /// BuildDescription and built once per type.
    /// </summary>
    private static readonly Regex MultiSpace = new(@"\s+", RegexOptions.Compiled);

    private readonly ITournamentService _tournaments;

    public ShareController(ITournamentService tournaments)
    {
        _tournaments = tournaments;
    }

    [HttpGet("tournaments/{id:guid}")]
    [Produces("text/html")]
    public async Task<IActionResult> Tournament(Guid id, [FromQuery] string lang = "ar")
    {
        // A failed or empty result gives no error status; callers still get a page that redirects
        // to the tournament URL.
        var res = await _tournaments.GetTournamentByIdAsync(id, lang, null);
        if (!res.Success || res.Data == null)
        {
            return Content(FallbackHtml(id), "text/html; charset=utf-8");
        }

        var t = res.Data;
        // Any lang other than "en" (case-insensitive), including unknown values, selects Arabic
        // direction, locale and date format.
        var isAr = !string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        var name = string.IsNullOrWhiteSpace(t.Name) ? "ECLIPSE Tennis Platform" : t.Name.Trim();

        var description = BuildDescription(t.Description, t.Location, t.StartDate, t.EndDate, lang);
        // The poster image wins over the main image, whitespace-only values are skipped, and a
        // fixed default image is used when both are empty.
        var imageUrl = FirstNonEmpty(t.Extras?.PosterImageUrl, t.ImageUrl)
            ?? "https://f003.backblazeb2.com/file/example-bucket/tournament/assets/announcement.jpg";
        // Crawlers need an absolute image URL, so a relative path stored on the tournament is
        // resolved against the site origin.
        imageUrl = AbsoluteUrl(imageUrl);

        var pageUrl = $"https://tennis-platform.example/tournaments/{id:D}";
        // Only the redirect target carries view=1; og:url and the canonical link keep the bare
        // page URL.
        var target = pageUrl + "?view=1";
        const string site = "ECLIPSE Tennis Platform";

        var html = $@"<!doctype html>
<html lang=""{(isAr ? "ar" : "en")}"" dir=""{(isAr ? "rtl" : "ltr")}"">
<head>
  <meta charset=""utf-8"">
  <title>{Esc(name)} | {Esc(site)}</title>
  <meta name=""description"" content=""{Esc(description)}"">
  <meta property=""og:type"" content=""website"">
  <meta property=""og:site_name"" content=""{Esc(site)}"">
  <meta property=""og:title"" content=""{Esc(name)}"">
  <meta property=""og:description"" content=""{Esc(description)}"">
  <meta property=""og:url"" content=""{Esc(pageUrl)}"">
  <meta property=""og:image"" content=""{Esc(imageUrl)}"">
  <meta property=""og:image:secure_url"" content=""{Esc(imageUrl)}"">
  <meta property=""og:image:type"" content=""image/jpeg"">
  <meta property=""og:image:width"" content=""1200"">
  <meta property=""og:image:height"" content=""630"">
  <meta property=""og:locale"" content=""{(isAr ? "ar_EG" : "en_US")}"">
  <meta name=""twitter:card"" content=""summary_large_image"">
  <meta name=""twitter:title"" content=""{Esc(name)}"">
  <meta name=""twitter:description"" content=""{Esc(description)}"">
  <meta name=""twitter:image"" content=""{Esc(imageUrl)}"">
  <link rel=""canonical"" href=""{Esc(pageUrl)}"">
</head>
<body>
  <h1>{Esc(name)}</h1>
  <p>{Esc(description)}</p>
  <p><img src=""{Esc(imageUrl)}"" alt=""{Esc(name)}"" width=""600""></p>
  <p><a href=""{Esc(target)}"">افتح صفحة البطولة</a></p>
  <script>location.replace({JsStr(target)});</script>
</body>
</html>";

        return Content(html, "text/html; charset=utf-8");
    }

    private static string FallbackHtml(Guid id)
    {
        var pageUrl = $"https://tennis-platform.example/tournaments/{id:D}";
        var target = pageUrl + "?view=1";
        return $@"<!doctype html>
<html lang=""ar"" dir=""rtl""><head>
<meta charset=""utf-8"">
<title>ECLIPSE Tennis Platform</title>
<meta property=""og:title"" content=""ECLIPSE Tennis Platform"">
<meta property=""og:url"" content=""{Esc(pageUrl)}"">
</head><body><a href=""{Esc(target)}"">ECLIPSE</a>
<script>location.replace({JsStr(target)});</script></body></html>";
    }

    /// <summary>
    /// Builds "date · location. sentence", dropping any empty part with its separator; when the
    /// description yields no sentence, a fixed invitation text in the chosen language is used
    /// instead.
    /// </summary>
    private static string BuildDescription(string description, string location, DateTime start, DateTime end, string lang)
    {
        var ar = !string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase);
        var datePart = FormatDateRange(start, end, ar);
        var locationPart = string.IsNullOrWhiteSpace(location) ? "" : location.Trim();
        var descPart = FirstSentence(description);
        if (string.IsNullOrWhiteSpace(descPart))
        {
            descPart = ar
                ? "سجّل عبر واتساب، وأنشئ حسابك على إكليبس لمتابعة البطولة والنتائج."
                : "Register via WhatsApp and create your Eclipse account to follow the tournament.";
        }

        var head = new List<string>();
        if (!string.IsNullOrWhiteSpace(datePart)) head.Add(datePart);
        if (!string.IsNullOrWhiteSpace(locationPart)) head.Add(locationPart);

        var prefix = string.Join(ar ? " · " : " · ", head);
        var full = string.IsNullOrWhiteSpace(prefix) ? descPart : prefix + ". " + descPart;
        full = MultiSpace.Replace(full, " ").Trim();

        // A 250-character text keeps its first 217 characters, with trailing spaces removed, plus
        // an ellipsis, so the result is at most 218 characters.
        if (full.Length <= 220) return full;
        return full[..217].TrimEnd() + "…";
    }

    /// <summary>
    /// An unset start gives an empty string, so the description has no date part; an unset or
    /// same-day end gives one date, otherwise "start – end".
    /// </summary>
    private static string FormatDateRange(DateTime start, DateTime end, bool ar)
    {
        if (start == default) return "";
        var culture = ar ? CultureInfo.GetCultureInfo("ar-EG") : CultureInfo.GetCultureInfo("en-GB");
        var fmt = ar ? "d MMMM yyyy" : "d MMM yyyy";
        var s = start.ToString(fmt, culture);
        if (end == default || end.Date == start.Date) return ar ? ToEasternDigits(s) : s;
        var e = end.ToString(fmt, culture);
        if (!ar) return s + " – " + e;
        return ToEasternDigits(s) + " – " + ToEasternDigits(e);
    }

    /// <summary>
    /// Shifts each ASCII digit by its offset from '0' into the Arabic-Indic digits, so '7' becomes
    /// U+0667; other characters pass through.
    /// </summary>
    private static string ToEasternDigits(string input)
    {
        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            if (c is >= '0' and <= '9') sb.Append((char)('٠' + (c - '0')));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    private static string FirstSentence(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var clean = MultiSpace.Replace(text.Replace('\n', ' ').Replace('\r', ' '), " ").Trim();
        var terminators = new[] { '.', '!', '؟', '?' };
        var idx = clean.IndexOfAny(terminators);
        // A terminator at index 41 to 179 ends the sentence, so a period at index 60 yields 61
        // characters. Otherwise the whole text is used if it fits in 160 characters, else 157
        // characters plus an ellipsis.
        if (idx > 40 && idx < 180) return clean[..(idx + 1)].Trim();
        if (clean.Length <= 160) return clean;
        return clean[..157].TrimEnd() + "…";
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }
        return null;
    }

    /// <summary>
    /// A protocol-relative "//host/x" gets "https:", and "img/a.jpg" and "/img/a.jpg" both join the
    /// site origin with one slash.
    /// </summary>
    private static string AbsoluteUrl(string url)
    {
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        if (url.StartsWith("//")) return "https:" + url;
        if (url.StartsWith('/')) return "https://tennis-platform.example" + url;
        return "https://tennis-platform.example/" + url.TrimStart('/');
    }

    /// <summary>
    /// Encodes quotes as well as angle brackets and ampersands, so a value cannot end the
    /// double-quoted attribute it sits in.
    /// </summary>
    private static string Esc(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Yields a double-quoted JSON string literal, which the inline script reads as a JavaScript
    /// string; null becomes "".
    /// </summary>
    private static string JsStr(string? value) => JsonSerializer.Serialize(value ?? string.Empty);
}
