/*
 * Issues and checks JWT bearer tokens for the single account whose login and SHA-256 password hash
 * come from the brand-prefixed environment variables LOGIN and PASSWORD. Login hashes the
 * submitted password, compares both values with the configured ones, and signs a 90-day
 * HMAC-SHA256 token. The signing key comes from the JWT persistence service and is turned into
 * bytes the same way in Login and ValidateToken. ValidateToken depends on that shared key and on
 * the "/" audience to accept tokens that Login issued. Both endpoints allow anonymous callers,
 * because the token is the thing being obtained or checked.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Code.Services;
using System.Security.Cryptography;

namespace Code.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    // Tracks whether default credentials are in use
    internal static bool IsUsingDefaultCredentials = false;
    private readonly IJwtPersistenceService _jwtService;
    private readonly ILogger<AuthController> _logger;
    private readonly BrandService _brandService;

    public AuthController(
        ILogger<AuthController> logger,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IJwtPersistenceService jwtService,
        BrandService brandService)
    {
        _logger = logger;
        _jwtService = jwtService;
        _brandService = brandService;
    }

    /// <summary>
    /// Returns the text after a case-sensitive "Bearer " prefix, trimmed, so "Bearer abc " gives
    /// "abc"; any other header shape, or no header, gives null.
    /// </summary>
    private string? GetTokenFromRequest()
    {
        // Token must be in Authorization header (Bearer token)
        var authHeader = Request.Headers["Authorization"].FirstOrDefault();
        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
        {
            return authHeader.Substring("Bearer ".Length).Trim();
        }
        
        return null;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the form Login compares against the configured
    /// PASSWORD value.
    /// </summary>
    private string ComputeSha256Hash(string input)
    {
        using var sha256 = SHA256.Create();
        var inputBytes = Encoding.UTF8.GetBytes(input);
        var hashBytes = sha256.ComputeHash(inputBytes);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public IActionResult Login([FromBody] LoginRequest request)
    {
        try
        {
            // Get credentials from environment variables
            var envLogin = _brandService.GetEnvVar("LOGIN") ?? "";
            // PASSWORD holds a hex SHA-256 digest rather than the plain password; it is lowercased
            // before the comparison so an uppercase digest also matches.
            var envPasswordHash = _brandService.GetEnvVar("PASSWORD") ?? "";

            // Validate credentials exist and are properly configured
            if (string.IsNullOrEmpty(envLogin) || string.IsNullOrEmpty(envPasswordHash))
            {
                // Either variable being missing or empty stops login with 400, naming the brand
                // prefix so the operator knows which variables to set.
                return BadRequest(new { message = Extensions.Translate("Authentication is not configured. Set {prefix}_CODE_LOGIN and {prefix}_CODE_PASSWORD environment variables.", null, new Dictionary<string, string> { ["prefix"] = _brandService.CurrentBrand.EnvPrefix }) });
            }

            // Validate credentials
            var hashedPassword = ComputeSha256Hash(request.Password);
            var isValidLogin = request.Login == envLogin;
            var isValidPassword = hashedPassword == envPasswordHash.ToLowerInvariant();

            // Login and password failures give the same 401 message, so the response does not show
            // which of the two was wrong.
            if (!isValidLogin || !isValidPassword)
            {
                _logger.LogWarning("Failed login attempt for user: {Login}", request.Login);
                return Unauthorized(new { message = Extensions.Translate("Invalid credentials", null, null) });
            }

            // Generate JWT token
            var tokenHandler = new JwtSecurityTokenHandler();
            // Must be turned into bytes exactly as in ValidateToken (ASCII of the same key
            // string), or tokens issued here fail signature checks there.
            var secretKey = _jwtService.GetOrCreateJwtKey();
            var key = Encoding.ASCII.GetBytes(secretKey);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim(ClaimTypes.Name, envLogin),
                    new Claim(ClaimTypes.Role, "User")
                }),
                Expires = DateTime.UtcNow.AddDays(90),
                SigningCredentials = new SigningCredentials(
                    new SymmetricSecurityKey(key), 
                    SecurityAlgorithms.HmacSha256Signature),
                Audience = "/"
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);
            var tokenString = tokenHandler.WriteToken(token);

            return Ok(new 
            { 
                token = tokenString,
                expiresIn = 7776000
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during login");
            return StatusCode(500, new { message = Extensions.Translate("Internal server error", null, null) });
        }
    }

    /// <summary>
    /// Reports the static default-credentials flag together with a fixed source tag, and needs no
    /// token.
    /// </summary>
    [HttpGet("credential-status")]
    [AllowAnonymous]
    public IActionResult GetCredentialStatus()
    {
        return Ok(new
        {
            isDefault = IsUsingDefaultCredentials,
            source = "code"
        });
    }

    [HttpPost("validate")]
    [AllowAnonymous] // We handle validation manually
    public IActionResult ValidateToken()
    {
        var token = GetTokenFromRequest();
        
        if (string.IsNullOrEmpty(token))
        {
            return Unauthorized(new { message = Extensions.Translate("No token provided", null, null) });
        }

        try
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            var secretKey = _jwtService.GetOrCreateJwtKey();
            var key = Encoding.ASCII.GetBytes(secretKey);
            // ClockSkew of zero rejects a token as soon as its expiry time passes, with no grace
            // period; RequireExpirationTime rejects tokens that have no exp claim.
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(key),
                ValidateIssuer = false,
                ValidateAudience = true,
                ValidAudiences = new List<string> { "/" },
                ClockSkew = TimeSpan.Zero,
                RequireExpirationTime = true
            };

            // Throws on any failed check, so reaching the next line means the token is valid; the
            // reported user is read from the environment, not from the token's claims.
            tokenHandler.ValidateToken(token, validationParameters, out var validatedToken);
            
            // Get the login from environment variables
            var envLogin = _brandService.GetEnvVar("LOGIN") ?? "";
            
            return Ok(new {
                valid = true,
                user = envLogin
            });
        }
        catch (SecurityTokenValidationException ex)
        {
            _logger.LogError(ex, "Token validation failed");
            return Unauthorized(new {
                error = Extensions.Translate("Invalid token", null, null),
                details = ex.Message
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during token validation");
            return StatusCode(500, new {
                error = Extensions.Translate("Validation error", null, null),
                details = ex.Message
            });
        }
    }
}

/// <summary>
/// Request body for Login; both fields default to empty strings when the JSON leaves them out.
/// </summary>
public class LoginRequest
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
}
