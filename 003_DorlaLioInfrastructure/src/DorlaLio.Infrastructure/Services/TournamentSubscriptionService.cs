using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services
{
    /// <summary>
    /// Implementación de ITournamentSubscriptionService usando Entity Framework Core
    /// </summary>
    public class TournamentSubscriptionService : ITournamentSubscriptionService
    {
        private readonly ApplicationDbContext _context;
        private readonly IGeminiService _gemini;
        private readonly IEmailService _email;

        public TournamentSubscriptionService(ApplicationDbContext context, IGeminiService gemini, IEmailService email)
        {
            _context = context;
            _gemini = gemini;
            _email = email;
        }

        /// <summary>
        /// Valida téssera FEDDI: aplica descuento, envía email si es nueva y actualiza registro
        /// </summary>
        public async Task<ApiResponse<TournamentSubscriberDto?>> ValidateSubscriptionTesseraAsync(
            Guid tournamentId,
            Guid subscriptionId,
            string tesseraImagePath)
        {
            try
            {
                // Obtener torneo para precio y datos de email
                var tournament = await _context.Tournaments
                    .FirstOrDefaultAsync(t => t.Id == tournamentId);

                if (tournament == null)
                    return ApiResponse<TournamentSubscriberDto?>.ErrorResponse("Torneo no encontrado");

                // Obtener inscripción
                var subscription = await _context.TournamentSubscriptions
                    .FirstOrDefaultAsync(s => s.Id == subscriptionId && s.TournamentId == tournamentId);

                if (subscription == null)
                    return ApiResponse<TournamentSubscriberDto?>.ErrorResponse("Inscripción no encontrada");

                // Verificar empleo como existencia en tabla TesseraFeddis
                var tesseraExists = await _context.TesseraFeddis
                    .AnyAsync(t => t.TIP + t.NUM == subscription.Tessera);

                // Aplicar descuento
                if (tesseraExists)
                {
                    subscription.ApplyDiscount(tournament.TesseraDiscount);
                }

                // Guardar cambios
                await _context.SaveChangesAsync();

                // Devolver DTO
                var dto = new TournamentSubscriberDto
                {
                    Id = subscription.Id,
                    TournamentId = subscription.TournamentId,
                    PlayerNumber = subscription.PlayerNumber,
                    Year = subscription.Year,
                    TesseraValid = subscription.TesseraValid,
                    Gender = subscription.Gender,
                    AgeCategoryId = subscription.AgeCategoryId,
                    FirstName = subscription.FirstName,
                    LastName = subscription.LastName,
                    DateOfBirth = subscription.DateOfBirth,
                    TinCode = subscription.TinCode?.Value,
                    Email = subscription.Email?.Value,
                    Phone = subscription.Phone,
                    ClubId = subscription.ClubId,
                    ClubName = subscription.ClubName,
                    Tessera = subscription.Tessera,
                    Subscribed = subscription.Subscribed,
                    Paid = subscription.Paid,
                    PaymentDate = subscription.PaymentDate,
                    Category = subscription.Category,
                    Documentation = subscription.Documentation,
                    FinalPrice = subscription.FinalPrice,
                    AmountPaid = subscription.AmountPaid,
                    PaymentStatus = subscription.PaymentStatus
                };

                return ApiResponse<TournamentSubscriberDto?>.SuccessResponse(dto);
            }
            catch (Exception ex)
            {
                return ApiResponse<TournamentSubscriberDto?>.ErrorResponse(
                    "Error al validar téssera FEDDI",
                    new[] { ex.Message });
            }
        }

        /// <summary>
        /// Aprueba o rechaza la documentación de un suscriptor
        /// </summary>
        public async Task<ApiResponse<TournamentSubscriberDto>> AprobarRechazarDocsAsync(
            Guid subscriptionId,
            bool aprobado)
        {
            try
            {
                var subscription = await _context.TournamentSubscriptions
                    .FirstOrDefaultAsync(s => s.Id == subscriptionId);

                if (subscription == null)
                    return ApiResponse<TournamentSubscriberDto>.ErrorResponse("Inscripción no encontrada");

                subscription.UpdateDocumentationStatus(aprobado ? "Aprobado" : "Rechazado");
                await _context.SaveChangesAsync();

                var dto = new TournamentSubscriberDto
                {
                    Id = subscription.Id,
                    TournamentId = subscription.TournamentId,
                    PlayerNumber = subscription.PlayerNumber,
                    Year = subscription.Year,
                    TesseraValid = subscription.TesseraValid,
                    Gender = subscription.Gender,
                    FirstName = subscription.FirstName,
                    LastName = subscription.LastName,
                    DateOfBirth = subscription.DateOfBirth,
                    TinCode = subscription.TinCode?.Value,
                    Email = subscription.Email?.Value,
                    Phone = subscription.Phone,
                    ClubId = subscription.ClubId,
                    ClubName = subscription.ClubName,
                    Tessera = subscription.Tessera,
                    Subscribed = subscription.Subscribed,
                    Paid = subscription.Paid,
                    PaymentDate = subscription.PaymentDate,
                    Category = subscription.Category,
                    Documentation = subscription.Documentation,
                    FinalPrice = subscription.FinalPrice,
                    AmountPaid = subscription.AmountPaid,
                    PaymentStatus = subscription.PaymentStatus
                };

                return ApiResponse<TournamentSubscriberDto>.SuccessResponse(
                    dto,
                    $"Documentación {(aprobado ? "aprobada" : "rechazada")} correctamente");
            }
            catch (Exception ex)
            {
                return ApiResponse<TournamentSubscriberDto>.ErrorResponse(
                    "Error al aprobar/rechazar documentación",
                    new[] { ex.Message });
            }
        }

        public async Task<ApiResponse<IEnumerable<TournamentSubscriberDto>>> GetSubscribersAsync(
            Guid tournamentId,
            Guid? ageCategoryId = null)
        {
            try
            {
                var query = _context.TournamentSubscriptions
                    .Where(s => s.TournamentId == tournamentId && s.Subscribed)
                    .Join(_context.ApplicationUsers, s => s.PlayerId, u => (Guid?)u.Id, (s, u) => new
                    {
                        Subscriber = s,
                        IsFedDI = s.TesseraValid && (s.Category == "FED" || s.Category == "DI")
                    })
                    .Select(x => new
                    {
                        x.Subscriber.Tessera,
                        x.Subscriber.ClubId,
                        x.Subscriber.ClubName,
                        x.Subscriber.AgeCategoryId,
                        x.IsFedDI,
                        x.Subscriber.Gender,
                        x.Subscriber.FirstName,
                        x.Subscriber.LastName,
                        x.Subscriber.Email,
                        x.Subscriber.DateOfBirth,
                        x.Subscriber.TinCode,
                        x.Subscriber.Phone,
                        x.Subscriber.Category,
                        x.Subscriber.FinalPrice,
                        x.Subscriber.PaymentStatus,
                        x.Subscriber.PaymentDate,
                        x.Subscriber.Id,
                        x.Subscriber.TesseraValid
                    });

                if (ageCategoryId.HasValue)
                {
                    query = query.Where(s => s.AgeCategoryId == ageCategoryId.Value);
                }

                var subscribers = await query.ToListAsync();

                var dtos = await Task.WhenAll(subscribers.Select(async s => new TournamentSubscriberDto
                {
                    Id = s.Id,
                    Tessera = s.Tessera,
                    ClubId = s.ClubId,
                    ClubName = s.ClubName,
                    AgeCategoryId = s.AgeCategoryId,
                    IsFedDI = s.IsFedDI,
                    Gender = s.Gender,
                    FirstName = s.FirstName,
                    LastName = s.LastName,
                    Email = s.Email?.Value,
                    DateOfBirth = s.DateOfBirth,
                    TinCode = s.TinCode?.Value,
                    Phone = s.Phone,
                    Category = s.Category,
                    FinalPrice = s.FinalPrice,
                    PaymentStatus = s.PaymentStatus,
                    PaymentDate = s.PaymentDate,
                    TesseraValid = s.TesseraValid
                }));

                return ApiResponse<IEnumerable<TournamentSubscriberDto>>.SuccessResponse(dtos);
            }
            catch (Exception ex)
            {
                return ApiResponse<IEnumerable<TournamentSubscriberDto>>.ErrorResponse(
                    "Error al obtener suscriptores",
                    new[] { ex.Message });
            }
        }
    }
}
