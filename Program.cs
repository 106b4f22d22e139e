/*
 * Starts the web program in order: picks the brand from the arguments, runs the hook mode instead
 * of the server when asked, then locates the project and its database. It migrates and updates the
 * database schema before building the container, so that no service touches old tables. It then
 * registers the services, sets up JWT bearer authentication with a key from the JWT persistence
 * service, and resolves some singletons eagerly for their side effects. Finally it maps the
 * controllers and the chat hub and runs until the host stops.
 */
using System.Text;
using Code;
using Code.Controllers;
using Code.Data.NHibernate;
using Code.Hubs;
using Code.Middleware;
using Code.Services;
using Code.Services.Build;
using Code.Services.Build.Validators;
using Code.Services.Deploy;
using Code.Services.ClaudeCode;
using Code.Services.License;
using Code.Services.Proxy;
using Code.Services.Telegram;
using Code.Settings;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

// The brand comes first, because the environment variable name for the license argument below is
// built from it.
var brandService = BrandService.Initialize(args);
var brand = brandService.CurrentBrand;

// Hook mode returns its own exit code and never builds the web host or opens the database.
if (args.Contains("--hook"))
{
    return await HooksMode.RunAsync(args);
}

var licenseIndex = Array.IndexOf(args, "--license");
// The bounds check skips a trailing "--license" with no value after it.
if (licenseIndex >= 0 && licenseIndex < args.Length - 1)
{
    Environment.SetEnvironmentVariable(brand.GetEnvVarName("LICENSE_ARG"), args[licenseIndex + 1]);
}

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// Project folder and database
services.AddSingleton(brandService);
services.AddSingleton<ProjectSettingsService>();
// The factory hands the host the same singleton that other services inject;
// AddHostedService<ProjectSettingsService>() alone would create a second instance.
services.AddHostedService(sp => sp.GetRequiredService<ProjectSettingsService>());
var startupLogger = LoggerFactory.Create(b => b.AddConsole()).CreateLogger("Startup");
// The container is not built yet, so a separate throwaway instance with a null logger supplies the
// paths needed during startup.
var projectSettings = new ProjectSettingsService(Microsoft.Extensions.Logging.Abstractions.NullLogger<ProjectSettingsService>.Instance);
var projectPath = projectSettings.GetProjectRoot();
var databasePath = projectSettings.GetDatabasePath();
builder.Configuration["ProjectRoot"] = projectPath;
string connectionString;
// A value holding '=' is taken as a full connection string and used as is. A plain path such as
// /p/.data/db.sqlite becomes "Data Source=/p/.data/db.sqlite" once its folder has been created.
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
// A failed schema update throws and stops startup. Custom indexes and data migrations run only
// after the update has succeeded.
if (!await SchemaUpdateHelper.UpdateSchemaAsync(SchemaUpdateHelper.CreateConfiguration(connectionString), startupLogger, connectionString))
{
    throw new InvalidOperationException("Database schema update failed: " + databasePath);
}
await SchemaUpdateHelper.CreateCustomIndexesAsync(connectionString, startupLogger);
await SchemaUpdateHelper.RunDataMigrationsAsync(connectionString, startupLogger);
if (!databasePath.Contains('='))
{
    // Write-ahead logging, so that reads go on while a chat writes
    using var sqlite = new Microsoft.Data.Sqlite.SqliteConnection(connectionString + ";Pooling=False");
    sqlite.Open();
    using var walCommand = sqlite.CreateCommand();
    walCommand.CommandText = "PRAGMA journal_mode=WAL;";
    walCommand.ExecuteNonQuery();
}

var sessionProvider = new NHibernateSessionProvider(connectionString);
services.AddSingleton<ISessionProvider>(sessionProvider);
// The static field and the container share this one provider instance.
AnalyticsAggregator.SessionProvider = sessionProvider;
services.AddScoped(sp => new CodeDbContext(sp.GetRequiredService<ISessionProvider>()));

// Services
services.AddSingleton<SettingsService>();
services.AddSingleton<WorkspaceService>();
services.AddSingleton<LicenseService>();
services.AddSingleton<IJwtPersistenceService, JwtPersistenceService>();
services.AddSingleton<EnvironmentService>();
services.AddSingleton<PricingService>();
services.AddSingleton<GitService>();
services.AddSingleton<CommitService>();
services.AddSingleton<GitIgnoreService>();
services.AddHostedService<FileWatcherService>();
services.AddSingleton<PermissionService>();
services.AddSingleton<EventBroadcastService>();
services.AddSingleton<ChatService>();
services.AddSingleton<SkillsService>();
services.AddSingleton<SkillsSettingsService>();
services.AddSingleton<IFilesService, FilesService>();
services.AddSingleton<ITokenCounterService, TokenCounterService>();
services.AddScoped<TagService>();
services.AddSingleton<KanbanService>();
services.AddSingleton<TelegramService>();
services.AddHostedService(sp => sp.GetRequiredService<TelegramService>());
services.AddSingleton<SpeechRecognitionService>();
services.AddSingleton<ServerSoundService>();
services.AddSingleton<ProxyDatabase>();
services.AddSingleton<IProxyStatsService, ProxyStatsService>();
services.AddSingleton<ProxyServer>();
services.AddSingleton<IProxyPortProvider>(sp => sp.GetRequiredService<ProxyServer>());
services.AddHostedService(sp => sp.GetRequiredService<ProxyServer>());
services.AddSingleton<McpService>();
services.AddHostedService(sp => sp.GetRequiredService<McpService>());
services.AddSingleton<ClaudeLocalSettingsService>();
services.AddSingleton<HooksService>();
services.AddHostedService(sp => sp.GetRequiredService<HooksService>());
services.AddSingleton<ProvidersService>();
services.AddSingleton<SubagentImportService>();
services.AddHostedService<SubagentFileWatcherService>();
services.AddHostedService<ChatLogStatsWatcherService>();
services.AddSingleton<SourceService>();
services.AddSingleton<BuildSettingsService>();
// The parser's config path comes from the project root resolved above, not from the container.
services.AddSingleton(sp => new BuildParser(BrandService.GetConfigFilePath(projectPath, "build.parser"), sp.GetRequiredService<ILogger<BuildParser>>()));
// All the validators share one interface. A constructor asking for IEnumerable<IConfigValidator>
// receives every one in this order, while a single IConfigValidator would resolve to the last,
// ParserValidator.
services.AddSingleton<IConfigValidator, BuildYmlValidator>();
services.AddSingleton<IConfigValidator, DeployYmlValidator>();
services.AddSingleton<IConfigValidator, ProjectYmlValidator>();
services.AddSingleton<IConfigValidator, HooksYmlValidator>();
services.AddSingleton<IConfigValidator, McpYmlValidator>();
services.AddSingleton<IConfigValidator, SkillsYmlValidator>();
services.AddSingleton<IConfigValidator, EnvironmentsYmlValidator>();
services.AddSingleton<IConfigValidator, ProvidersYmlValidator>();
services.AddSingleton<IConfigValidator, TelegramYmlValidator>();
services.AddSingleton<IConfigValidator, ParserValidator>();
services.AddSingleton<ConfigValidationService>();
services.AddSingleton<BuildService>();
services.AddHostedService(sp => sp.GetRequiredService<BuildService>());
services.AddSingleton<BuildSignalRService>();
services.AddSingleton<ChatBuildService>();
services.AddSingleton<ChatBuildWatcher>();
services.AddSingleton<AutoFixService>();
services.AddHostedService(sp => sp.GetRequiredService<AutoFixService>());
services.AddSingleton<DeploySettingsService>();
services.AddSingleton<DeployService>();
services.AddSingleton<DeploySignalRService>();
services.AddSingleton<ITotalTimeTracker, TotalTimeTracker>();
services.AddSingleton<ClaudeCodeInstanceManager>();
services.AddSingleton<MessageQueueProcessingService>();
services.AddHostedService(sp => sp.GetRequiredService<MessageQueueProcessingService>());
services.AddSingleton<ClientDebugLogService>();
services.AddHostedService(sp => sp.GetRequiredService<ClientDebugLogService>());
var clickHouseSettings = builder.Configuration.GetSection("ClickHouse").Get<ClickHouseSettings>() ?? new ClickHouseSettings();
services.AddSingleton(clickHouseSettings);
// A missing ClickHouse section or an empty connection string selects the null analytics
// implementation.
if (string.IsNullOrEmpty(clickHouseSettings.ConnectionString))
    services.AddSingleton<IClickHouseAnalyticsService, NullClickHouseAnalyticsService>();
else
    services.AddSingleton<IClickHouseAnalyticsService, ClickHouseAnalyticsService>();

// Web
services.AddHttpClient();
services.AddControllers();
services.AddSignalR();
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
// Configure<IJwtPersistenceService> reads the signing key from that service when the options are
// first built, not at registration time.
services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
    .Configure<IJwtPersistenceService>((options, jwtService) =>
    {
        // The issuer is not checked, but the audience must be "/". Tokens without an expiry are
        // rejected, and with zero clock skew a token fails at its exact expiry time.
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

// The license, the skills git repository and the .gitignore entries are set up after Build,
// because they need container-made services.
app.Services.GetRequiredService<LicenseService>().LoadLicense(projectPath);
await app.Services.GetRequiredService<SkillsService>().InitializeGitRepositoryAsync();
var gitIgnoreService = app.Services.GetRequiredService<GitIgnoreService>();
gitIgnoreService.EnsureGitIgnoreExists();
gitIgnoreService.EnsureClaudeWorktreesIgnored();
// Singletons are created lazily, so resolving here runs the constructor's side effects at startup
// and not on first use.
app.Services.GetRequiredService<KanbanService>(); // starts its queue monitor
var eventBroadcastService = app.Services.GetRequiredService<EventBroadcastService>();
// The handler discards the broadcast task, so the tracker never waits for clients. A total of 1 h
// 30 min 5 s gives "1:30:05"; hours are truncated and not capped at 24, so 26 h 3 min 4 s gives
// "26:03:04".
app.Services.GetRequiredService<ITotalTimeTracker>().OnTotalTimeUpdated += (chatId, total, isProcessing) =>
    _ = eventBroadcastService.BroadcastTimerUpdateAsync(chatId, $"{(int)total.TotalHours}:{total:mm\\:ss}", (long)total.TotalMilliseconds, isProcessing);

// Authentication must run before authorization so that the user is known when policies are
// checked.
app.UseMiddleware<DebugUserAgentMiddleware>();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<SvelteChatHub>("/svelteChatHub");
// The controller gets the root provider through a static setter.
ScriptsController.SetServiceProvider(app.Services);
app.Services.GetRequiredService<ChatBuildWatcher>(); // subscribes to chat events

await app.RunAsync();
// Reached only after the host shuts down.
return 0;

public partial class Program;
