/*
 * Computes model token prices and costs from layered sources. ResolvePricing first looks at the
 * variables of a named environment. When that environment yields no pricing keys, it falls back to
 * the "default" environment. Each of the four prices is then taken from those variables, then from
 * application configuration under the same key, and finally from a built-in per-million fallback.
 * CalculateCostBreakdown resolves the prices once per call and multiplies each token count by its
 * price per million.
 */
using Code.Data;

namespace Code.Services;

public class PricingService
{
    private readonly EnvironmentService _environmentService;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILogger<PricingService> _logger;

    public PricingService(
        EnvironmentService environmentService,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<PricingService> logger)
    {
        _environmentService = environmentService;
        _configuration = configuration;
        _logger = logger;
    }

    public Pricing ResolvePricing(string? environmentName = null)
    {
        Dictionary<string, string>? resolvedVars = null;

        if (!string.IsNullOrEmpty(environmentName))
        {
            resolvedVars = ResolveEnvironmentVariables(environmentName);
        }

        // The default environment is used only when the named one failed or has none of the four
        // price keys. If the named environment sets even one price, the defaults are not read, and
        // its missing prices go to configuration or the built-in fallbacks.
        if (resolvedVars == null || !HasPricingVariables(resolvedVars))
        {
            var defaultVars = ResolveEnvironmentVariables("default");
            if (defaultVars != null && HasPricingVariables(defaultVars))
            {
                if (resolvedVars != null)
                {
                    // TryAdd keeps the named environment's own values, so the defaults only fill
                    // keys it lacks.
                    foreach (var kvp in defaultVars)
                    {
                        resolvedVars.TryAdd(kvp.Key, kvp.Value);
                    }
                }
                else
                {
                    resolvedVars = defaultVars;
                }
            }
        }

        // Built-in fallbacks apply per key, and the cache-write price defaults to zero.
        return new Pricing
        {
            InputPricePerMillion = GetPricing(resolvedVars, "MODEL_INPUT_PRICE", 0.60m),
            OutputPricePerMillion = GetPricing(resolvedVars, "MODEL_OUTPUT_PRICE", 2.20m),
            CacheReadPricePerMillion = GetPricing(resolvedVars, "MODEL_CACHE_READ_PRICE", 0.11m),
            CacheWritePricePerMillion = GetPricing(resolvedVars, "MODEL_CACHE_WRITE_PRICE", 0m)
        };
    }

    /// <summary>
    /// Each cost is the token count divided by one million, times the price, worked out in decimal
    /// and then converted to double. For example, 2,500,000 input tokens at 0.60 cost 2.5 × 0.60 =
    /// 1.50. TotalCost is the sum of the four parts.
    /// </summary>
    public CostBreakdown CalculateCostBreakdown(int inputTokens, int outputTokens, int cacheWriteTokens, int cacheReadTokens, string? environmentName = null)
    {
        var pricing = ResolvePricing(environmentName);
        var inputCost = (double)(inputTokens / 1_000_000m * pricing.InputPricePerMillion);
        var outputCost = (double)(outputTokens / 1_000_000m * pricing.OutputPricePerMillion);
        var cacheWriteCost = (double)(cacheWriteTokens / 1_000_000m * pricing.CacheWritePricePerMillion);
        var cacheReadCost = (double)(cacheReadTokens / 1_000_000m * pricing.CacheReadPricePerMillion);

        return new CostBreakdown
        {
            InputCost = inputCost,
            OutputCost = outputCost,
            CacheWriteCost = cacheWriteCost,
            CacheReadCost = cacheReadCost,
            TotalCost = inputCost + outputCost + cacheWriteCost + cacheReadCost
        };
    }

    /// <summary>
    /// A failure inside the environment service is logged as a warning and treated like an absent
    /// environment, so pricing still resolves from configuration or the built-in fallbacks.
    /// </summary>
    private Dictionary<string, string>? ResolveEnvironmentVariables(string environmentName)
    {
        if (string.IsNullOrEmpty(environmentName))
        {
            return null;
        }

        try
        {
            return _environmentService.ResolveVariables(environmentName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve pricing from environment {EnvironmentName}", environmentName);
            return null;
        }
    }

    private static bool HasPricingVariables(Dictionary<string, string>? vars)
    {
        return vars != null &&
               (vars.ContainsKey("MODEL_INPUT_PRICE") ||
                vars.ContainsKey("MODEL_OUTPUT_PRICE") ||
                vars.ContainsKey("MODEL_CACHE_READ_PRICE") ||
                vars.ContainsKey("MODEL_CACHE_WRITE_PRICE"));
    }

    /// <summary>
    /// The value is parsed with the invariant culture, so "0.75" works and "0,75" does not. A key
    /// that is present but cannot be parsed falls through to configuration, and then to the
    /// fallback.
    /// </summary>
    private decimal GetPricing(Dictionary<string, string>? resolvedVars, string key, decimal fallback)
    {
        if (resolvedVars != null &&
            resolvedVars.TryGetValue(key, out var configuredPrice) &&
            decimal.TryParse(configuredPrice, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsedPrice))
        {
            return parsedPrice;
        }

        var configuredFromSettings = _configuration.GetValue<decimal?>(key);
        return configuredFromSettings ?? fallback;
    }
}

/// <summary>
/// Holds prices per one million tokens for each token kind.
/// </summary>
public class Pricing
{
    public decimal InputPricePerMillion { get; set; }
    public decimal OutputPricePerMillion { get; set; }
    public decimal CacheReadPricePerMillion { get; set; }
    public decimal CacheWritePricePerMillion { get; set; }
}

/// <summary>
/// Holds costs for each token kind in the same currency units as the prices, along with their sum.
/// </summary>
public struct CostBreakdown
{
    public double InputCost { get; set; }
    public double OutputCost { get; set; }
    public double CacheWriteCost { get; set; }
    public double CacheReadCost { get; set; }
    public double TotalCost { get; set; }
}
