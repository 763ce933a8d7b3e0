/*
 * Handles account endpoints: registration, login, token refresh and logout, password reset, and
 * reading or updating the signed-in user. Most actions hand their input to IAuthService or
 * IPasswordResetService and map the result with ToActionResult. Login and refresh also pass the
 * client IP and user agent. The one action with its own logic is the anonymous avatar upload: it
 * works out and checks the image extension and size, gives an extensionless upload a generated
 * file name, and stores the file through IFileStorageService under a base URL built from the
 * request. Actions that need a user return 401 when GetUserId yields null.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using DorlaLio.API.Extensions;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Auth;
using DorlaLio.Application.Interfaces;
using DorlaLio.Application.Settings;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly IAuthService _authService;
    private readonly IPasswordResetService _passwordReset;
    private readonly IFileStorageService _fileStorage;
    /// <summary>
    /// The settings are read from IOptions once, at construction.
    /// </summary>
    private readonly FileStorageSettings _fileSettings;

    public AuthController(
        IAuthService authService,
        IPasswordResetService passwordReset,
        IFileStorageService fileStorage,
        IOptions<FileStorageSettings> fileSettings)
    {
        _authService = authService;
        _passwordReset = passwordReset;
        _fileStorage = fileStorage;
        _fileSettings = fileSettings.Value;
    }

    [HttpPost("register")]
    [AllowAnonymous]
    public async Task<IActionResult> Register([FromBody] RegisterRequest request)
        => (await _authService.RegisterAsync(request)).ToActionResult(this);

    /// <summary>
    /// Upload a profile picture before registration (no auth).
    /// </summary>
    [HttpPost("upload-avatar")]
    [AllowAnonymous]
    [RequestSizeLimit(5 * 1024 * 1024)]
    [RequestFormLimits(MultipartBodyLengthLimit = 5 * 1024 * 1024)]
    public async Task<IActionResult> UploadRegistrationAvatar(IFormFile file)
    {
        if (file == null || file.Length == 0)
            return BadRequest(new { success = false, message = "File is empty." });

        // The extension keeps its dot and is lowercased, so "Me.JPG" gives ".jpg".
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(extension))
        {
            // Used only when the file name has no extension. The extension is then taken from the
            // content type, so a file named "photo" sent as "image/png" gets ".png", and an
            // unknown type gives an empty string.
            extension = (file.ContentType ?? string.Empty).ToLowerInvariant() switch
            {
                "image/jpeg" or "image/jpg" => ".jpg",
                "image/png" => ".png",
                "image/webp" => ".webp",
                "image/gif" => ".gif",
                _ => string.Empty
            };
        }

        // This check compares the lowercased extension against the configured list.
        if (!_fileSettings.AllowedImageExtensions.Contains(extension))
            return BadRequest(new { success = false, message = "Only image files are allowed (jpg, png, webp, gif)." });
        // The size is checked on the file itself, 5,242,880 bytes. The attributes above limit the
        // whole request and multipart body to the same number.
        if (file.Length > 5 * 1024 * 1024)
            return BadRequest(new { success = false, message = "Image must be 5 MB or smaller." });

        var uploadFile = file;
        // This block runs only when the original file name had no extension. The bytes are copied
        // into memory and rewound, then wrapped in a new form file named "avatar" plus the
        // extension worked out above, so storage receives a name with an extension, for example
        // "avatar.png".
        if (string.IsNullOrWhiteSpace(Path.GetExtension(file.FileName)))
        {
            var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            ms.Position = 0;
            var contentType = string.IsNullOrWhiteSpace(file.ContentType)
                ? extension switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    ".gif" => "image/gif",
                    _ => "image/jpeg"
                }
                : file.ContentType;
            uploadFile = new FormFile(ms, 0, ms.Length, "file", "avatar" + extension)
            {
                Headers = new HeaderDictionary(),
                ContentType = contentType
            };
        }

        // The public base URL is built from the incoming request's scheme and host plus
        // "/uploads". It is passed to storage together with the "registration" folder argument.
        var baseUrl = $"{Request.Scheme}://{Request.Host}/uploads";
        var result = await _fileStorage.SaveAsync(uploadFile, "registration", baseUrl);
        // The storage result is mapped by hand to Ok or BadRequest instead of going through
        // ToActionResult.
        return result.Success ? Ok(result) : BadRequest(result);
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
        => (await _authService.LoginAsync(request, RequestClientInfo.GetIp(HttpContext), RequestClientInfo.GetUserAgent(HttpContext))).ToActionResult(this);

    [HttpPost("refresh")]
    [AllowAnonymous]
    public async Task<IActionResult> Refresh([FromBody] RefreshTokenRequest request)
        => (await _authService.RefreshAsync(request.RefreshToken, RequestClientInfo.GetIp(HttpContext), RequestClientInfo.GetUserAgent(HttpContext))).ToActionResult(this);

    [HttpPost("logout")]
    [Authorize]
    public async Task<IActionResult> Logout()
    {
        // Logout revokes the user's refresh tokens through the auth service. If no user id is
        // found, nothing is revoked, but the response still reports success.
        var userId = User.GetUserId();
        if (userId != null)
            await _authService.RevokeRefreshTokensAsync(userId);

        return Ok(new { success = true });
    }

    [HttpPost("forgot-password")]
    [AllowAnonymous]
    public async Task<IActionResult> ForgotPassword([FromBody] ForgotPasswordRequest request)
        => (await _passwordReset.ForgotPasswordAsync(request)).ToActionResult(this);

    [HttpPost("reset-password")]
    [AllowAnonymous]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordRequest request)
        => (await _passwordReset.ResetPasswordAsync(request)).ToActionResult(this);

    [HttpGet("me")]
    [Authorize]
    public async Task<IActionResult> GetCurrentUser()
    {
        var userId = User.GetUserId();
        if (userId == null) return Unauthorized();

        var result = await _authService.GetCurrentUserAsync(userId);
        // A failure here goes through ToNotFoundResult rather than ToActionResult.
        return result.Success ? Ok(result) : result.ToNotFoundResult(this);
    }

    [HttpPut("me")]
    [Authorize]
    public async Task<IActionResult> UpdateProfile([FromBody] UpdateProfileRequest request)
    {
        var userId = User.GetUserId();
        if (userId == null) return Unauthorized();

        // The id comes from the caller's own identity, so a user can update only their own profile
        // through this endpoint.
        return (await _authService.UpdateProfileAsync(userId, request)).ToActionResult(this);
    }

    [HttpPost("change-password")]
    [Authorize]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest request)
    {
        var userId = User.GetUserId();
        if (userId == null) return Unauthorized();

        // As with UpdateProfile, the password change applies to the caller's own account id.
        return (await _authService.ChangePasswordAsync(userId, request)).ToActionResult(this);
    }
}
