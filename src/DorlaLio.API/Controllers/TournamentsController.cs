/*
 * Exposes the tournament HTTP API under api/tournaments by handing each request to one of three
 * services: tournaments, subscriptions and age categories, or events. Most actions pass the
 * caller's id, and often their role, from the claims so the service can decide ownership beyond
 * the role gate set by the attributes. Results are turned into responses by ToActionResult or
 * ToNotFoundResult. The payment receipt upload is the only action with logic of its own: it
 * confirms the tournament exists, validates the image, derives a missing extension and stores the
 * file under a per-tournament folder.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Application.Settings;
using DorlaLio.Domain.Enums;

namespace DorlaLio.API.Controllers;

/// <summary>
/// The [controller] token makes the base route api/tournaments, and ApiController makes
/// model-binding errors return 400 before any action runs.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class TournamentsController : ControllerBase
{
    private readonly ITournamentService _tournamentService;
    private readonly ITournamentSubscriptionService _subscriptions;
    private readonly ITournamentEventService _events;
    private readonly IFileStorageService _fileStorage;
    /// <summary>
    /// Its AllowedImageExtensions list is the allow-list for the receipt upload.
    /// </summary>
    private readonly FileStorageSettings _fileSettings;

    public TournamentsController(
        ITournamentService tournamentService,
        ITournamentSubscriptionService subscriptions,
        ITournamentEventService events,
        IFileStorageService fileStorage,
        IOptions<FileStorageSettings> fileSettings)
    {
        _tournamentService = tournamentService;
        _subscriptions = subscriptions;
        _events = events;
        _fileStorage = fileStorage;
        // IOptions<T>.Value is read once here, so configuration changes made after the controller
        // is built are not seen by this instance.
        _fileSettings = fileSettings.Value;
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> GetAll(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 10,
        [FromQuery] string? search = null,
        [FromQuery] TournamentStatus? status = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null,
        [FromQuery] string? lang = null,
        [FromQuery] string? timing = null,
        [FromQuery] DateTime? referenceDate = null)
    {
        // The endpoint allows anonymous access but still forwards the caller's id, so signed-in
        // users can get tailored data. page and pageSize are not range-checked here and reach the
        // service as sent.
        var result = await _tournamentService.GetTournamentsAsync(page, pageSize, search, status, fromDate, toDate, lang, timing, referenceDate, User.GetUserId());
        return this.ToActionResult(result);
    }

    [HttpGet("all")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetManage(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null)
    {
        // The admin listing defaults to 20 items per page, against 10 in the public listing.
        var result = await _tournamentService.GetTournamentsForManageAsync(page, pageSize, fromDate, toDate);
        return this.ToActionResult(result);
    }

    [HttpGet("subscriptions/mine")]
    [Authorize]
    public async Task<IActionResult> GetMySubscriptions()
    {
        // Returns only the caller's subscribed tournament ids, not full tournament data.
        var result = await _subscriptions.GetMyTournamentIdsAsync(User.GetUserId());
        return this.ToActionResult(result);
    }

    /// <summary>عرض المشتركين في بطولة — متاح للجميع (بما فيهم الزوار).</summary>
    [HttpGet("{id:guid}/subscribers")]
    [AllowAnonymous]
    public async Task<IActionResult> GetSubscribers(Guid id, [FromQuery] Guid? ageCategoryId = null)
    {
        var result = await _subscriptions.GetSubscribersAsync(id, ageCategoryId);
        return this.ToActionResult(result);
    }

    [HttpPost("{id:guid}/subscribe")]
    [Authorize]
    public async Task<IActionResult> Subscribe(Guid id, [FromBody] SubscribeToTournamentRequest? request = null)
    {
        // The body is optional because the parameter defaults to null, so a POST with no body
        // still reaches the service.
        var result = await _subscriptions.SubscribeAsync(id, User.GetUserId(), request);
        return this.ToActionResult(result);
    }

    /// <summary>رفع إيصال التحويل المصرفي.</summary>
    [HttpPost("{id:guid}/payment-receipt")]
    [Authorize]
    [RequestSizeLimit(5 * 1024 * 1024)]
    [RequestFormLimits(MultipartBodyLengthLimit = 5 * 1024 * 1024)]
    public async Task<IActionResult> UploadPaymentReceipt(Guid id, IFormFile file)
    {
        // The tournament is looked up before the file is inspected, so an unknown id yields
        // not-found even when the upload itself is also invalid.
        var tournament = await _tournamentService.GetTournamentByIdAsync(id, null, User.GetUserId());
        // A failed result and a successful result without data are both reported as not found.
        if (!tournament.Success || tournament.Data is null)
        {
            return this.ToNotFoundResult(tournament);
        }

        // File is null when the multipart form has no part named "file", since binding matches the
        // parameter name.
        if (file is null || file.Length == 0)
        {
            return BadRequest(new { success = false, message = "ارفع صورة إيصال التحويل." });
        }

        // Path.GetExtension returns an empty string for a name with no dot, so "photo.PNG" gives
        // ".png" but "blob" gives "".
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(extension))
        {
            // The content type is used only when the name gave no extension. For example, "blob"
            // sent as image/png becomes ".png". A null or unknown type falls to the discard arm
            // and gives an empty extension, which must still pass the allow-list below.
            extension = file.ContentType?.ToLowerInvariant() switch
            {
                "image/jpeg" or "image/jpg" => ".jpg",
                "image/png" => ".png",
                "image/webp" => ".webp",
                "image/gif" => ".gif",
                _ => string.Empty
            };
        }

        // The extension is lowercased first, so lowercase entries in the allow-list match
        // regardless of the client's casing.
        if (!_fileSettings.AllowedImageExtensions.Contains(extension))
        {
            return BadRequest(new { success = false, message = "يُسمح بصور فقط (jpg, png, webp, gif)." });
        }

        // 5 * 1024 * 1024 is 5,242,880 bytes. The attributes above cap the whole request body,
        // while this check applies to the file part alone.
        if (file.Length > 5 * 1024 * 1024)
        {
            return BadRequest(new { success = false, message = "الصورة لازم تكون أقل من 5 MB." });
        }

        var uploadFile = file;
        // The file is rewrapped only when its original name lacked an extension, so storage
        // receives a name that carries the derived one. Files that already have an extension pass
        // through unchanged.
        if (string.IsNullOrWhiteSpace(Path.GetExtension(file.FileName)))
        {
            // The copy is held in memory, and the size check above bounds it at 5 MB. Position is
            // reset so the stored copy is read from its start.
            var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            ms.Position = 0;
            // The client's content type is kept when one was sent. Otherwise it is mapped from the
            // extension, with anything unmatched treated as JPEG.
            var contentType = string.IsNullOrWhiteSpace(file.ContentType)
                ? extension switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    ".gif" => "image/gif",
                    _ => "image/jpeg"
                }
                : file.ContentType;
            // Headers must be assigned before ContentType because FormFile's ContentType setter
            // writes into Headers, which is null by default. The initializer runs in that order.
            // The new name is "receipt" plus the extension, for example "receipt.webp".
            uploadFile = new FormFile(ms, 0, ms.Length, "file", $"receipt{extension}")
            {
                Headers = new HeaderDictionary(),
                ContentType = contentType
            };
        }

        // The public base URL is built from the scheme and host of the current request, so the
        // returned links follow whatever host the client used.
        var publicBaseUrl = $"{Request.Scheme}://{Request.Host}/uploads";
        // The "N" format writes the id as 32 hex digits without hyphens, so all receipts for one
        // tournament share a single folder.
        var result = await _fileStorage.SaveAsync(uploadFile, $"payment-receipts/{id:N}", publicBaseUrl);
        // Success returns 200 with the storage result. Any failure returns 400 rather than going
        // through ToActionResult.
        return result.Success ? Ok(result) : BadRequest(result);
    }

    [HttpDelete("{id:guid}/subscribe")]
    [Authorize]
    public async Task<IActionResult> Unsubscribe(Guid id)
    {
        // The subscription removed is the caller's own one, identified only by their claims id.
        var result = await _subscriptions.UnsubscribeAsync(id, User.GetUserId());
        return this.ToActionResult(result);
    }

    // Organizer (or Admin) removes a subscriber from a specific event.
    [HttpDelete("{id:guid}/events/{eventId:guid}/subscribers/{playerProfileId:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> RemoveEventSubscriber(Guid id, Guid eventId, Guid playerProfileId)
    {
        // The caller's id and role are forwarded so the service can apply per-tournament rules
        // that the role attribute alone cannot express.
        var result = await _subscriptions.RemoveEventSubscriberAsync(id, eventId, playerProfileId, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    // Admin-only: search member accounts for the merge dialog.
    [HttpGet("subscriber-merge-targets")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> SearchMergeTargets([FromQuery] string? search)
    {
        // search may be null and is forwarded as is.
        var result = await _subscriptions.SearchMergeTargetsAsync(search, User.GetUserRole());
        return this.ToActionResult(result);
    }

    // Admin-only: merge a guest partner of a subscriber into a chosen member account.
    [HttpPost("{id:guid}/subscribers/merge-guest")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> MergeGuestPartner(Guid id, [FromBody] MergeGuestPartnerRequest request)
    {
        // The tournament id comes from the route, while the guest and target account details come
        // from the body.
        var result = await _subscriptions.MergeGuestPartnerAsync(id, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    // Organizer (or Admin) updates a subscriber's payment status.
    [HttpPatch("{id:guid}/subscribers/{userId}/payment-status")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> UpdateSubscriberPaymentStatus(Guid id, string userId, [FromBody] UpdateSubscriptionPaymentStatusRequest request)
    {
        // userId has no guid constraint, unlike the other route ids, so any string segment binds
        // here.
        var result = await _subscriptions.UpdatePaymentStatusAsync(id, userId, request.Status, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpGet("{id:guid}/age-categories")]
    [AllowAnonymous]
    public async Task<IActionResult> GetAgeCategories(Guid id)
    {
        // Anonymous callers may read the categories, and the caller's id is still forwarded.
        var result = await _subscriptions.GetAgeCategoriesAsync(id, User.GetUserId());
        return this.ToActionResult(result);
    }

    [HttpPost("{id:guid}/age-categories")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> CreateAgeCategory(Guid id, [FromBody] UpsertTournamentAgeCategoryRequest request)
    {
        // The same request type serves both create and update, and the category id comes only from
        // the route.
        var result = await _subscriptions.CreateAgeCategoryAsync(id, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpPut("{id:guid}/age-categories/{categoryId:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> UpdateAgeCategory(Guid id, Guid categoryId, [FromBody] UpsertTournamentAgeCategoryRequest request)
    {
        var result = await _subscriptions.UpdateAgeCategoryAsync(id, categoryId, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpDelete("{id:guid}/age-categories/{categoryId:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> DeleteAgeCategory(Guid id, Guid categoryId)
    {
        var result = await _subscriptions.DeleteAgeCategoryAsync(id, categoryId, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpPost("{id:guid}/age-categories/seed-defaults")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> SeedDefaultAgeCategories(Guid id)
    {
        // Seeding needs no body, so the service works from the tournament id and the caller alone.
        var result = await _subscriptions.SeedDefaultAgeCategoriesAsync(id, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpGet("{id:guid}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetById(Guid id, [FromQuery] string? lang = null)
    {
        var result = await _tournamentService.GetTournamentByIdAsync(id, lang, User.GetUserId());
        // Any failure is reported as not found instead of going through ToActionResult's mapping.
        return result.Success ? Ok(result) : this.ToNotFoundResult(result);
    }

    [HttpGet("my")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> GetMyTournaments()
    {
        var organizerId = User.GetUserId();
        // The organizer id comes from the caller's claims, so each caller sees only the list tied
        // to their own account.
        var result = await _tournamentService.GetOrganizerTournamentsAsync(organizerId);
        return this.ToActionResult(result);
    }

    [HttpPost]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> Create([FromBody] CreateTournamentRequest request)
    {
        var organizerId = User.GetUserId();
        // The caller's id is passed as the organizer, so the creator becomes the owner.
        var result = await _tournamentService.CreateTournamentAsync(request, organizerId);
        return this.ToActionResult(result);
    }

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateTournamentRequest request)
    {
        var result = await _tournamentService.UpdateTournamentAsync(id, request, User.GetUserId(), User.GetUserRole());
        // As in GetById, failures become not found whatever the cause.
        return result.Success ? Ok(result) : this.ToNotFoundResult(result);
    }

    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await _tournamentService.DeleteTournamentAsync(id, User.GetUserId(), User.GetUserRole());
        return result.Success ? Ok(result) : this.ToNotFoundResult(result);
    }

    [HttpGet("{id:guid}/events")]
    [AllowAnonymous]
    public async Task<IActionResult> GetEvents(Guid id)
    {
        // No caller id is forwarded, so the event list does not depend on who asks.
        var result = await _events.GetEventsAsync(id);
        return this.ToActionResult(result);
    }

    [HttpPost("{id:guid}/events")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> CreateEvent(Guid id, [FromBody] CreateTournamentEventRequest request)
    {
        var result = await _events.CreateEventAsync(id, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpPost("{id:guid}/events/seed-defaults")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> SeedDefaultEvents(Guid id)
    {
        // The literal segments "seed-defaults" and "sync-from-categories" never clash with
        // {eventId:guid}, because those strings cannot satisfy the guid constraint.
        var result = await _events.SeedDefaultEventsAsync(id, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpPost("{id:guid}/events/sync-from-categories")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> SyncEventsFromCategories(Guid id)
    {
        var result = await _events.SyncEventsFromCategoriesAsync(id, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpPut("{id:guid}/events/{eventId:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> UpdateEvent(Guid id, Guid eventId, [FromBody] UpdateTournamentEventRequest request)
    {
        // Both the tournament id and the event id go to the service, so it can check that the
        // event belongs to that tournament.
        var result = await _events.UpdateEventAsync(id, eventId, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpDelete("{id:guid}/events/{eventId:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> DeleteEvent(Guid id, Guid eventId)
    {
        var result = await _events.DeleteEventAsync(id, eventId, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }
}
