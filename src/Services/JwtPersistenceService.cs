/*
 * Supplies the JWT signing key from the first source giving at least 32 characters: the
 * JWT_SECRET_KEY environment variable, then the Jwt:SecretKey configuration entry, then a key file
 * in a per-brand temp directory. If that file is missing or too short, a new file is created from
 * 32 random bytes. The result is cached on the instance, and EnsureJwtKeyExists forces this lookup
 * early so failures show at startup.
 */
using System.Security.Cryptography;

namespace Code.Services;

public class JwtPersistenceService : IJwtPersistenceService
{
	private readonly IConfiguration _configuration;
	private readonly ILogger<JwtPersistenceService> _logger;
	private string? _cachedJwtKey;

	public JwtPersistenceService(ILogger<JwtPersistenceService> logger, IConfiguration configuration)
	{
		_logger = logger;
		_configuration = configuration;
	}

	public string GetOrCreateJwtKey()
	{
		if (!string.IsNullOrEmpty(_cachedJwtKey))
		{
			return _cachedJwtKey;
		}

		var envKey = Environment.GetEnvironmentVariable("JWT_SECRET_KEY");
		// The length counts characters, not bytes, and a shorter value falls through to the next
		// source without an error.
		if (!string.IsNullOrEmpty(envKey) && envKey.Length >= 32)
		{
			_logger.LogInformation("Using JWT key from JWT_SECRET_KEY environment variable");
			_cachedJwtKey = envKey;
			return _cachedJwtKey;
		}

		var configKey = _configuration["Jwt:SecretKey"];
		if (!string.IsNullOrEmpty(configKey) && configKey.Length >= 32)
		{
			_logger.LogInformation("Using JWT key from configuration");
			_cachedJwtKey = configKey;
			return _cachedJwtKey;
		}

		try
		{
			var tempDir = Path.Combine(Path.GetTempPath(), BrandService.Current.CurrentBrand.BrandName.ToLower(), "code");
			var jwtKeyFile = Path.Combine(tempDir, "jwt.key");

			Directory.CreateDirectory(tempDir);
			// On non-Windows systems the directory is limited to owner read, write and execute,
			// applied again on each uncached call.
			if (!OperatingSystem.IsWindows())
			{
				File.SetUnixFileMode(tempDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			}

			if (File.Exists(jwtKeyFile))
			{
				var existingKey = File.ReadAllText(jwtKeyFile);
				if (!string.IsNullOrEmpty(existingKey) && existingKey.Length >= 32)
				{
					_logger.LogInformation("Loaded persistent JWT key from: " + jwtKeyFile);
					_cachedJwtKey = existingKey;
					return _cachedJwtKey;
				}
				_logger.LogWarning("Existing JWT key at " + jwtKeyFile + " is invalid, regenerating...");
			}

			byte[] randomBytes = RandomNumberGenerator.GetBytes(32);
			// 32 bytes encode to 44 Base64 characters, above the 32 minimum, so later reads accept
			// the file.
			var newKey = Convert.ToBase64String(randomBytes);
			File.WriteAllText(jwtKeyFile, newKey);
			File.SetAttributes(jwtKeyFile, FileAttributes.Archive);
			if (!OperatingSystem.IsWindows())
			{
				File.SetUnixFileMode(jwtKeyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
			}

			// Reading the file back catches a write that did not persist; a mismatch throws and is
			// rewrapped below.
			var verifyRead = File.ReadAllText(jwtKeyFile);
			if (verifyRead != newKey)
			{
				_logger.LogError("JWT key verification failed - key read back doesn't match written key");
				throw new InvalidOperationException("Failed to persist JWT key");
			}

			_logger.LogInformation("Generated new persistent JWT key at: " + jwtKeyFile);
			_cachedJwtKey = newKey;
			return _cachedJwtKey;
		}
		catch (Exception ex)
		{
			// Every file failure, including a failed check, becomes one InvalidOperationException
			// naming both remedies, and nothing is cached, so the next call tries again.
			_logger.LogError(ex, "Failed to create persistent JWT key");
			throw new InvalidOperationException(
				"Failed to create or load JWT key. Set JWT_SECRET_KEY environment variable or ensure the temp directory is writable.", ex);
		}
	}

	public void EnsureJwtKeyExists()
	{
		GetOrCreateJwtKey();
	}
}
