using Code.Data;
using Code.Data.NHibernate;
using Microsoft.AspNetCore.SignalR;
using GitignoreParserNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Code.Services;

/// <summary>
/// Event delegate for configuration file changes.
/// </summary>
public delegate void ConfigurationFileChangedHandler(string fileName);
