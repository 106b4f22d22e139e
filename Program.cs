using System.Text;
using Code;
using Code.Controllers;
using Code.Data.NHibernate;
using Code.Hubs;
using Code.Middleware;
using Code.Services;
using Code.Services.ClaudeCode;
using Code.Services.License;
using Code.Settings;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

var brandService = BrandService.Initialize(args);
var brand = brandService.CurrentBrand;

if (args.Contains("--hook"))
{
    return await HooksMode.RunAsync(args);
}

var licenseIndex = Array.IndexOf(args, "--license");
if (licenseIndex >= 0 && licenseIndex < args.Length - 1)
{
    Environment.SetEnvironmentVariable(brand.GetEnvVarName("LICENSE_ARG"), args[licenseIndex + 1]);
}

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// Project folder and database
services.AddSingleton(brandService);
services.AddSingleton<ProjectSettingsService>();
services.AddHostedService(sp => sp.GetRequiredService<ProjectSettingsService>());
var startupLogger = LoggerFactory.Create(b => b.AddConsole()).CreateLogger("Startup");
var projectSettings = new ProjectSettingsService(LoggerFactory.Create(_ => { }).CreateLogger<ProjectSettingsService>());
var projectPath = projectSettings.GetProjectRoot();
var databasePath = projectSettings.GetDatabasePath();
string connectionString;
if (databasePath.Contains('='))
{
    connectionString = databasePath;
}
else
{
    Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
    connectionString = $"Data Source={databasePath}";
}

await PostgresTableMigrationHelper.MigratePostgresTablesAsync(connectionString, startupLogger);
if (!await SchemaUpdateHelper.UpdateSchemaAsync(SchemaUpdateHelper.CreateConfiguration(connectionString), startupLogger, connectionString))
{
    throw new InvalidOperationException("Database schema update failed: " + databasePath);
}
await SchemaUpdateHelper.CreateCustomIndexesAsync(connectionString, startupLogger);
await SchemaUpdateHelper.RunDataMigrationsAsync(connectionString, startupLogger);

services.AddSingleton<ISessionProvider>(new NHibernateSessionProvider(connectionString));
services.AddScoped(sp => new CodeDbContext(sp.GetRequiredService<ISessionProvider>()));

// Services
services.AddSingleton<SettingsService>();
services.AddSingleton<WorkspaceService>();
services.AddSingleton<LicenseService>();
services.AddSingleton<IJwtPersistenceService, JwtPersistenceService>();
services.AddSingleton<EnvironmentService>();
services.AddSingleton<PricingService>();
services.AddSingleton<GitService>();
services.AddSingleton<PermissionService>();
services.AddSingleton<EventBroadcastService>();
services.AddSingleton<ChatService>();
services.AddSingleton<SkillsService>();
services.AddSingleton<ITotalTimeTracker, TotalTimeTracker>();
services.AddSingleton<ClaudeCodeInstanceManager>();
services.AddSingleton<MessageQueueProcessingService>();
services.AddHostedService(sp => sp.GetRequiredService<MessageQueueProcessingService>());
services.AddSingleton<ClientDebugLogService>();
services.AddHostedService(sp => sp.GetRequiredService<ClientDebugLogService>());
var clickHouseSettings = builder.Configuration.GetSection("ClickHouse").Get<ClickHouseSettings>() ?? new ClickHouseSettings();
services.AddSingleton(clickHouseSettings);
if (string.IsNullOrEmpty(clickHouseSettings.ConnectionString))
    services.AddSingleton<IClickHouseAnalyticsService, NullClickHouseAnalyticsService>();
else
    services.AddSingleton<IClickHouseAnalyticsService, ClickHouseAnalyticsService>();

// Web
services.AddHttpClient();
services.AddControllers();
services.AddSignalR();
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
    .Configure<IJwtPersistenceService>((options, jwtService) =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwtService.GetOrCreateJwtKey())),
            ValidateIssuer = false,
            ValidateAudience = true,
            ValidAudiences = new List<string> { "/" },
            ClockSkew = TimeSpan.Zero,
            RequireExpirationTime = true
        };
    });
services.AddAuthorization();

var app = builder.Build();

app.Services.GetRequiredService<LicenseService>().LoadLicense(projectPath);

app.UseMiddleware<DebugUserAgentMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<SvelteChatHub>("/svelteChatHub");

await app.RunAsync();
return 0;

public partial class Program;
