using System;
using Code;
using Code.Models;
using Microsoft.Extensions.Logging;

namespace Code.Services.License
{
    /// <summary>
    /// Manages the application's license loading, validation, and state.
    /// </summary>
    public class LicenseService
    {
        private readonly ILogger<LicenseService> _logger;
        /// <summary>
        /// Never null. It is replaced as a whole on every LoadLicense outcome and never modified in
        /// place.
        /// </summary>
        private LicenseStatus _cachedStatus;

        public LicenseService(ILogger<LicenseService> logger)
        {
            _logger = logger;
            _cachedStatus = new LicenseStatus
            {
                IsValid = false,
                License = null,
                ErrorMessage = "License not loaded".Translate(),
                DaysRemaining = 0,
                IsTrial = false,
                IsExpired = true
            };
        }

        /// <summary>
        /// Resolves the license source, reads it from the appropriate location, verifies the RSA signature, and validates it.
        /// Priority order: workspace license.txt, --license CLI arg, {envPrefix}_CODE_LICENSE env var.
        /// </summary>
        public void LoadLicense(string workspacePath)
        {
            // The result is either license text or a file path. The File.Exists check below tells
            // them apart.
            var rawLicense = ResolveLicenseSource(workspacePath);

            if (string.IsNullOrEmpty(rawLicense))
            {
                _cachedStatus = new LicenseStatus
                {
                    IsValid = false,
                    License = null,
                    ErrorMessage = "No license file found. Place a license key in {folderName}/license.txt, pass --license argument, or set {envPrefix}_CODE_LICENSE environment variable to license key or license key file path.".Translate(null, new System.Collections.Generic.Dictionary<string, string> { ["folderName"] = BrandService.Current.CurrentBrand.FolderName, ["envPrefix"] = BrandService.Current.CurrentBrand.EnvPrefix }),
                    DaysRemaining = 0,
                    IsTrial = false,
                    IsExpired = true
                };
                LogStatus();
                return;
            }

            // If it's a file path, read the file content
            if (System.IO.File.Exists(rawLicense))
            {
                // A value naming an existing file is read as a path; anything else is taken as the
                // license text itself.
                try
                {
                    rawLicense = System.IO.File.ReadAllText(rawLicense).Trim();
                }
                catch (Exception ex)
                {
                    // rawLicense still holds the path here, because the read threw before the
                    // assignment.
                    _logger.LogWarning(ex, "Failed to read license file: {Path}", rawLicense);
                    _cachedStatus = new LicenseStatus
                    {
                        IsValid = false,
                        License = null,
                        ErrorMessage = "Failed to read license file: {rawLicense}".Translate(null, new System.Collections.Generic.Dictionary<string, string> { ["rawLicense"] = rawLicense }),
                        DaysRemaining = 0,
                        IsTrial = false,
                        IsExpired = true
                    };
                    LogStatus();
                    return;
                }
            }

            // Deserialize and verify signature (format: Base64(payload).Base64(signature))
            var (license, valid, error) = LicenseSerializer.DeserializeAndVerify(rawLicense);

            // On failure License stays null, so LogStatus takes its warning branch and never
            // dereferences it.
            if (!valid || license == null)
            {
                _cachedStatus = new LicenseStatus
                {
                    IsValid = false,
                    License = null,
                    ErrorMessage = error.Translate(),
                    DaysRemaining = 0,
                    IsTrial = false,
                    IsExpired = true
                };
                LogStatus();
                return;
            }

            // Compute status
            var now = DateTime.UtcNow;
            // No EndDate means perpetual: the license never expires and DaysRemaining is
            // int.MaxValue.
            var isPerpetual = !license.EndDate.HasValue;
            var isExpired = !isPerpetual && license.EndDate.Value < now;
            // TimeSpan.Days truncates toward zero. An expiry 2.9 days ahead gives 2. An expiry
            // half a day past gives 0, not -1, although isExpired is already true.
            var daysRemaining = isPerpetual ? int.MaxValue : (license.EndDate!.Value - now).Days;
            // A null type becomes "", which matches none of Trial, Service or Company.
            var rawType = license.LicenseType?.Trim() ?? "";

            // IsValid depends only on expiry. The type flags match after trimming and ignore case,
            // so " trial " counts as Trial.
            _cachedStatus = new LicenseStatus
            {
                IsValid = !isExpired,
                License = license,
                ErrorMessage = isExpired ? "License has expired".Translate() : "",
                DaysRemaining = daysRemaining,
                IsTrial = string.Equals(rawType, "Trial", StringComparison.OrdinalIgnoreCase),
                IsExpired = isExpired,
                IsPerpetual = isPerpetual,
                IsService = string.Equals(rawType, "Service", StringComparison.OrdinalIgnoreCase),
                IsCompany = string.Equals(rawType, "Company", StringComparison.OrdinalIgnoreCase)
            };

            LogStatus();
        }

        /// <summary>
        /// Resolves the license source from multiple locations in priority order:
        /// 1. {folderName}/license.txt in workspace
        /// 2. --license command-line argument
        /// 3. {envPrefix}_CODE_LICENSE environment variable
        /// </summary>
        /// <returns>Raw license data (Base64(payload) + "." + Base64(signature)), a license file path, or null if not found.</returns>
        private string? ResolveLicenseSource(string workspacePath)
        {
            var brand = BrandService.Current.CurrentBrand;

            // Priority 1: Workspace license file
            string workspaceLicensePath = System.IO.Path.Combine(workspacePath, brand.FolderName, "license.txt");
            // An existing workspace file wins even if its content is empty or invalid. The
            // argument and environment variable are then not tried.
            if (System.IO.File.Exists(workspaceLicensePath))
            {
                _logger.LogInformation("Loading license from: {Path}", workspaceLicensePath);
                return workspaceLicensePath;
            }

            // Priority 2: --license command-line argument
            string? licenseArg = BrandService.GetEnv("LICENSE_ARG");
            if (!string.IsNullOrEmpty(licenseArg))
            {
                _logger.LogInformation("Loading license from --license argument");
                return licenseArg;
            }

            // Priority 3: {ENV_PREFIX}_CODE_LICENSE environment variable
            string? envLicense = BrandService.GetEnv("LICENSE");
            if (!string.IsNullOrEmpty(envLicense))
            {
                _logger.LogInformation("Loading license from {EnvPrefix}_CODE_LICENSE environment variable", brand.EnvPrefix);
                return envLicense;
            }

            _logger.LogWarning("No license source found (checked {Folder}/license.txt, --license arg, {EnvPrefix}_CODE_LICENSE env var)", brand.FolderName, brand.EnvPrefix);
            // Null makes LoadLicense record the "No license file found" status.
            return null;
        }

        /// <summary>
        /// Returns the cached license validation status.
        /// </summary>
        public LicenseStatus GetLicenseStatus() => _cachedStatus;

        /// <summary>
        /// Returns the loaded license details, or null if not loaded.
        /// </summary>
        public Code.Models.License? GetLicense() => _cachedStatus?.License;

        /// <summary>
        /// Returns true if the license is valid and not expired. Uses cached status.
        /// </summary>
        public bool IsValid() => _cachedStatus?.IsValid ?? false;

        /// <summary>
        /// Validates provided license data, writes valid credentials to {folderName}/license.txt,
        /// and updates the in-memory license cache.
        /// </summary>
        /// <param name="licenseData">The raw license data (Base64(payload) + "." + Base64(signature)) or path to a file containing it.</param>
        /// <param name="workspacePath">The current workspace path to save the license in.</param>
        /// <returns>A result containing success status, error message, and updated status.</returns>
        public (bool Success, string ErrorMessage, LicenseStatus Status) UpdateLicense(string licenseData, string workspacePath)
        {
            if (string.IsNullOrWhiteSpace(licenseData))
            {
                return (false, "License data is empty".Translate(), _cachedStatus);
            }

            // Trimmed before the file check so surrounding whitespace does not hide a path.
            var rawLicense = licenseData.Trim();

            // If it's a file path, read the file content
            if (System.IO.File.Exists(rawLicense))
            {
                try
                {
                    rawLicense = System.IO.File.ReadAllText(rawLicense).Trim();
                }
                catch (Exception ex)
                {
                    return (false, "Failed to read file: {message}".Translate(null, new System.Collections.Generic.Dictionary<string, string> { ["message"] = ex.Message }), _cachedStatus);
                }
            }

            // Deserialize and verify signature
            var (license, valid, error) = LicenseSerializer.DeserializeAndVerify(rawLicense);

            if (!valid || license == null)
            {
                // Every failure path returns the cached status unchanged and writes nothing to
                // disk.
                return (false, "Invalid license: {error}".Translate(null, new System.Collections.Generic.Dictionary<string, string> { ["error"] = error }), _cachedStatus);
            }

            var folderName = BrandService.Current.CurrentBrand.FolderName;
            var licenseFolder = System.IO.Path.Combine(workspacePath, folderName);
            // No-op if the folder already exists.
            System.IO.Directory.CreateDirectory(licenseFolder);

            // Overwrites any existing license.txt. Because ResolveLicenseSource checks this path
            // first, the saved license then takes precedence over the argument and environment
            // variable.
            string licenseFile = System.IO.Path.Combine(licenseFolder, "license.txt");
            try
            {
                // Save the already-validated normalized license data
                System.IO.File.WriteAllText(licenseFile, rawLicense);
            }
            catch (Exception ex)
            {
                return (false, "Failed to write license file: {message}".Translate(null, new System.Collections.Generic.Dictionary<string, string> { ["message"] = ex.Message }), _cachedStatus);
            }

            // Re-load and update in-memory cache
            LoadLicense(workspacePath);

            // The status comes from LoadLicense re-reading the saved file. A correctly signed but
            // expired license therefore returns Success true with IsValid false.
            return (true, "", _cachedStatus);
        }

        private void LogStatus()
        {
            if (_cachedStatus.IsValid)
            {
                // License is only dereferenced in the valid branch, where LoadLicense always sets
                // it.
                var expiryText = _cachedStatus.IsPerpetual ? "perpetual" : $"{_cachedStatus.DaysRemaining} days remaining";
                _logger.LogInformation("License valid: {Type}, Licensed to: {Name}, {Days}",
                    _cachedStatus.License!.LicenseType,
                    _cachedStatus.License.LicensedTo,
                    expiryText);
            }
            else
            {
                _logger.LogWarning("License INVALID: {Error}", _cachedStatus.ErrorMessage);
            }
        }
    }
}
