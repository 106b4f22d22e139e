/*
 * Stores and reads tool permissions as rows in the database. Each public operation opens its own
 * DI scope through CreateContext, resolves a CodeDbContext, and disposes the scope when it is
 * done. Nothing is shared between calls except the scope factory. A permission request is turned
 * into an allowed row. For the Bash tool, the command is first reduced to a wildcard pattern by
 * GetCommandPattern. GetPermissions folds the allowed rows back into a PermissionSettings map,
 * where Bash gets a list of command patterns and every other tool gets a plain true.
 */
using Code.Data;
using Code.Data.NHibernate;
using Code.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Code.Services;

public class PermissionService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PermissionService> _logger;

    public PermissionService(
        IServiceScopeFactory scopeFactory,
        ILogger<PermissionService> logger,
        WorkspaceService workspaceService)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public Task InitializeAsync()
    {
        _logger.LogInformation("PermissionService initialized with file writing disabled");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every request is saved as an always-allow permission and answered with true. No existing
    /// rule is consulted first.
    /// </summary>
    public async Task<bool> HandlePermissionRequestAsync(PermissionRequestContent request)
    {
        await SaveAlwaysAllowPermissionToDatabaseAsync(request);
        return true;
    }

    /// <summary>
    /// Builds the settings from the allowed rows only, so rows with Allowed false are skipped. A
    /// Bash row with a non-empty command appends that command to a list under "Bash". Any other
    /// allowed row, including a Bash row with an empty command, sets its tool's entry to true. Once
    /// the "Bash" entry holds true, later Bash command rows are not appended, because the type
    /// check on the existing value no longer finds a list.
    /// </summary>
    public PermissionSettings GetPermissions()
    {
        var (dbContext, scope) = CreateContext();
        using (scope)
        {
            var dbPermissions = dbContext.Permissions.ToList();

            var permissionSettings = new PermissionSettings();
            foreach (var perm in dbPermissions)
            {
                if (perm.Allowed)
                {
                    if (perm.ToolName == "Bash" && !string.IsNullOrEmpty(perm.Command))
                    {
                        if (!permissionSettings.AlwaysAllow.TryGetValue(perm.ToolName, out var existing))
                        {
                            existing = new List<string>();
                            permissionSettings.AlwaysAllow[perm.ToolName] = existing;
                        }
                        if (existing is List<string> list)
                        {
                            list.Add(perm.Command);
                        }
                    }
                    else
                    {
                        permissionSettings.AlwaysAllow[perm.ToolName] = true;
                    }
                }
            }

            return permissionSettings;
        }
    }

    /// <summary>
    /// An empty or null command removes every row for the tool. Otherwise only the row whose
    /// command matches exactly is removed. No pattern mapping is applied here, so a Bash rule must
    /// be removed by the stored pattern text, for example "git commit *" rather than the full
    /// command.
    /// </summary>
    public void RemovePermission(string toolName, string command)
    {
        var (dbContext, scope) = CreateContext();
        using (scope)
        {
            if (string.IsNullOrEmpty(command))
            {
                var permissionsToRemove = dbContext.Permissions.Where(p => p.ToolName == toolName).ToList();
                foreach (var p in permissionsToRemove)
                {
                    dbContext.Remove(p);
                }
            }
            else
            {
                var permission = dbContext.Permissions.FirstOrDefault(p => p.ToolName == toolName && p.Command == command);
                if (permission != null)
                {
                    dbContext.Remove(permission);
                }
            }

            dbContext.SaveChanges();
        }
    }

    /// <summary>
    /// Upserts a single allowed row keyed by tool and command. An existing row is re-enabled and
    /// gets UpdatedAt stamped, instead of a duplicate being added. Either way, the change is
    /// committed by the SaveChanges call at the end.
    /// </summary>
    public void AddPermission(string toolName, string command)
    {
        var (dbContext, scope) = CreateContext();
        using (scope)
        {
            if (string.IsNullOrEmpty(command))
            {
                // An empty command is stored as "" and matched with IsNullOrEmpty, so both null
                // and "" stored values count as the tool-wide rule.
                var existing = dbContext.Permissions.FirstOrDefault(p => p.ToolName == toolName && string.IsNullOrEmpty(p.Command));
                if (existing == null)
                {
                    existing = new Permission
                    {
                        ToolName = toolName,
                        Command = "",
                        Allowed = true,
                        CreatedAt = DateTime.UtcNow
                    };
                    dbContext.Add(existing);
                }
                else
                {
                    existing.Allowed = true;
                    existing.UpdatedAt = DateTime.UtcNow;
                    dbContext.Update(existing);
                }
            }
            else
            {
                // Bash commands are normalized again here. This second pass leaves a pattern from
                // the table unchanged. For example, "npm install *" splits to npm and install and
                // maps back to "npm install *".
                var commandToAdd = toolName == "Bash" ? GetCommandPattern(command) : command;
                var existing = dbContext.Permissions.FirstOrDefault(p => p.ToolName == toolName && p.Command == commandToAdd);
                if (existing == null)
                {
                    existing = new Permission
                    {
                        ToolName = toolName,
                        Command = commandToAdd,
                        Allowed = true,
                        CreatedAt = DateTime.UtcNow
                    };
                    dbContext.Add(existing);
                }
                else
                {
                    existing.Allowed = true;
                    existing.UpdatedAt = DateTime.UtcNow;
                    dbContext.Update(existing);
                }
            }

            dbContext.SaveChanges();
        }
    }

    /// <summary>
    /// Turns a shell command into a wildcard rule. The first two space-separated words are compared
    /// case-insensitively against the table, and the first matching entry in table order wins. An
    /// entry with an empty sub-command matches on the first word alone. For example, "git commit -m
    /// x" becomes "git commit *", "MAKE build" becomes "make *", and "ls -la" matches nothing and
    /// is returned unchanged. An empty or all-space command is also returned as given.
    /// </summary>
    public string GetCommandPattern(string command)
    {
        var parts = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return command;
        }

        var prefix = parts[0];
        // A one-word command gets an empty sub-command. It can then only match entries whose
        // sub-command is empty, so "npm" alone stays "npm".
        var subCommand = parts.Length > 1 ? parts[1] : "";

        var patternMappings = new List<(string Prefix, string SubCommand, string Pattern)>
        {
            ("npm", "install", "npm install *"),
            ("npm", "i", "npm i *"),
            ("npm", "add", "npm add *"),
            ("npm", "remove", "npm remove *"),
            ("npm", "uninstall", "npm uninstall *"),
            ("npm", "update", "npm update *"),
            ("npm", "run", "npm run *"),
            
            ("yarn", "add", "yarn add *"),
            ("yarn", "remove", "yarn remove *"),
            ("yarn", "install", "yarn install *"),
            ("pnpm", "install", "pnpm install *"),
            ("pnpm", "add", "pnpm add *"),
            ("pnpm", "remove", "pnpm remove *"),
            
            ("git", "add", "git add *"),
            ("git", "commit", "git commit *"),
            ("git", "push", "git push *"),
            ("git", "pull", "git pull *"),
            ("git", "checkout", "git checkout *"),
            ("git", "branch", "git branch *"),
            ("git", "merge", "git merge *"),
            ("git", "clone", "git clone *"),
            ("git", "reset", "git reset *"),
            ("git", "rebase", "git rebase *"),
            ("git", "tag", "git tag *"),
            
            ("docker", "run", "docker run *"),
            ("docker", "build", "docker build *"),
            ("docker", "exec", "docker exec *"),
            ("docker", "logs", "docker logs *"),
            ("docker", "stop", "docker stop *"),
            ("docker", "start", "docker start *"),
            ("docker", "rm", "docker rm *"),
            ("docker", "rmi", "docker rmi *"),
            ("docker", "pull", "docker pull *"),
            ("docker", "push", "docker push *"),
            
            ("make", "", "make *"),
            
            ("cargo", "build", "cargo build *"),
            ("cargo", "run", "cargo run *"),
            ("cargo", "test", "cargo test *"),
            ("cargo", "install", "cargo install *"),
            
            ("mvn", "compile", "mvn compile *"),
            ("mvn", "test", "mvn test *"),
            ("mvn", "package", "mvn package *"),
            
            ("gradle", "build", "gradle build *"),
            ("gradle", "test", "gradle test *"),
            
            ("curl", "", "curl *"),
            ("wget", "", "wget *"),
            
            ("ssh", "", "ssh *"),
            ("scp", "", "scp *"),
            ("rsync", "", "rsync *"),
            
            ("tar", "", "tar *"),
            ("zip", "", "zip *"),
            ("unzip", "", "unzip *"),
            
            ("node", "", "node *"),
            ("python", "", "python *"),
            ("python3", "", "python3 *"),
            
            ("pip", "install", "pip install *"),
            ("pip3", "install", "pip3 install *"),
            
            ("composer", "install", "composer install *"),
            ("composer", "require", "composer require *"),
            
            ("bundle", "install", "bundle install *"),
            ("gem", "install", "gem install *"),
        };

        foreach (var (patternPrefix, patternSubCommand, pattern) in patternMappings)
        {
            if (prefix.Equals(patternPrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(patternSubCommand) || subCommand.Equals(patternSubCommand, StringComparison.OrdinalIgnoreCase))
                {
                    return pattern;
                }
            }
        }

        return command;
    }

    /// <summary>
    /// Resolves to true for every tool and command without reading any stored rows.
    /// </summary>
    public Task<bool> CheckPermissionPatternAsync(string toolName, string command)
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// A Bash request stores a pattern only when its input is a string-keyed dictionary with a
    /// non-empty "command" value. An empty command stores nothing. A Bash request without that
    /// dictionary or key falls to the else branch and stores the tool-wide Bash rule. The database
    /// work runs synchronously, and the method returns an already completed task.
    /// </summary>
    private Task SaveAlwaysAllowPermissionToDatabaseAsync(PermissionRequestContent request)
    {
        var toolName = request.Tool;
        if (toolName == "Bash" && request.Input is Dictionary<string, object> input && input.TryGetValue("command", out var cmdObj))
        {
            var command = cmdObj?.ToString();
            if (!string.IsNullOrEmpty(command))
            {
                var pattern = GetCommandPattern(command);
                AddPermission(toolName, pattern);
            }
        }
        else
        {
            AddPermission(toolName, "");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The caller owns the returned scope and must dispose it. Disposing the scope also releases
    /// the context that was resolved from it.
    /// </summary>
    private (CodeDbContext, IServiceScope) CreateContext()
    {
        var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<CodeDbContext>();
        return (dbContext, scope);
    }
}
