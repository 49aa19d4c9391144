// The web parts of the service: the controllers of the configuration web API, the log stream, the embedded UI
// resources and the failover node.

using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json.Serialization;
using Gemstone;
using Gemstone.Configuration;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions.StringMatcher;
using Microsoft.AspNetCore.StaticFiles;
using openHistorian.Utility;
using openHistorian.WebUI;
using openHistorian.WebUI.Controllers;
using ServiceInterface;

namespace ServiceHost;

/// <summary>
/// The commands of the running service: raises its log messages (cached from its creation on for the log stream), each
/// with the name of the adapter that logged it as its source (else <c>ServiceHost</c>), and takes reload requests.
/// </summary>
public sealed class ServiceCommands : IServiceCommands
{
    public ServiceCommands()
    {
        Logger.SourceMessageLogged += (level, message, source) =>
            StatusMessage?.Invoke(this, new EventArgs<UILogMessage>(new UILogMessage { Source = source ?? "ServiceHost", Message = message, TimeStamp = DateTime.UtcNow, Level = level }));

        SystemLogCache.Initialize(this);
    }

    public event EventHandler<EventArgs<UILogMessage>>? StatusMessage;

    /// <summary>Raised when a change through the web API asks for the configuration to be reloaded.</summary>
    public event Action? ReloadRequested;

    public void ReloadConfig()
    {
        Logger.Log(MessageLevel.Info, "Configuration changed: reload requested");
        ReloadRequested?.Invoke();
    }
}

/// <summary>
/// Joins the web parts to the web application.
/// </summary>
public static class WebParts
{
    /// <summary>Adds the controllers of the web API and the service's commands.</summary>
    public static void AddServices(IServiceCollection services, ServiceCommands serviceCommands)
    {
        services.AddSingleton<IServiceCommands>(serviceCommands);
        // A record's members left out of a request body keep their defaults instead of failing validation.
        services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
            .AddApplicationPart(typeof(SystemLogCache).Assembly)
            .AddJsonOptions(options =>
            {
                // Members keep the names of the models (and of the columns they map).
                options.JsonSerializerOptions.PropertyNamingPolicy = null;
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });
    }

    /// <summary>
    /// Maps the log stream (<c>/api/SystemLog/Stream</c>, a WebSocket) and the UI resources (<c>/Home/Index/{path}</c>),
    /// and starts the failover node once the web server listens.
    /// </summary>
    public static void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.Map("/api/SystemLog/Stream", StreamLogs);

        EmbeddedResourceProvider resources = MapUIResources(new EmbeddedResourceRouteBuilder(), LoadAssemblies()).Build();
        FileExtensionContentTypeProvider contentTypes = new();

        app.MapGet("/Home/Index/{**path}", (string path) => resources(path) is { } stream
            ? Results.Stream(stream, contentTypes.TryGetContentType(path, out string? type) ? type : "application/octet-stream")
            : Results.NotFound());

        dynamic failover = Settings.Default["Failover"];
        string systemName = failover.SystemName, clusterSecret = failover.ClusterSecret, peerURLs = failover.PeerURLs;
        int priority = failover.Priority;
        double checkInterval = failover.CheckInterval, checkInTimeout = failover.CheckInTimeout;

        app.Lifetime.ApplicationStarted.Register(() => FailoverModule.Start(systemName, priority, clusterSecret, peerURLs.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries),
            TimeSpan.FromSeconds(checkInterval), TimeSpan.FromSeconds(checkInTimeout), app.Lifetime.ApplicationStopping));
    }

    /// <summary>
    /// Maps each resource named by a <c>UIResource(root, suffix)</c> or <c>UIAdapterProtocol(name, assemblyName,
    /// resourceName)</c> attribute of a type in <paramref name="assemblies"/>: the path of the resource is its name.
    /// </summary>
    public static IEmbeddedResourceRouteBuilder MapUIResources(IEmbeddedResourceRouteBuilder builder, IEnumerable<Assembly> assemblies)
    {
        foreach (Assembly assembly in assemblies)
        {
            Type?[] types;

            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }

            foreach (CustomAttributeData attribute in types.OfType<Type>().SelectMany(type => type.GetCustomAttributesData()))
            {
                object?[] values = attribute.ConstructorArguments.Select(argument => argument.Value).ToArray();

                string? resourceName = attribute.AttributeType.Name switch
                {
                    "UIResourceAttribute" when values.Length == 2 => $"{values[0]}{values[1]}",
                    "UIAdapterProtocolAttribute" when values.Length == 3 => $"{values[1]}{values[2]}",
                    _ => null
                };

                if (resourceName is not null)
                    builder.Map(resourceName, resourceName, assembly);
            }
        }

        return builder;
    }

    // The program's own assemblies beside it (the framework's and packages' left out).
    private static IEnumerable<Assembly> LoadAssemblies()
    {
        string[] skipped = ["System.", "Microsoft.", "xunit", "testhost", "Newtonsoft.", "SQLitePCLRaw."];

        foreach (string file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.dll"))
        {
            if (skipped.Any(prefix => Path.GetFileName(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                continue;

            Assembly? assembly = null;

            try
            {
                assembly = Assembly.Load(AssemblyName.GetAssemblyName(file));
            }
            catch (Exception ex)
            {
                Logger.SwallowException(ex);
            }

            if (assembly is not null)
                yield return assembly;
        }
    }

    private static async Task StreamLogs(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        using CancellationTokenSource closed = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        IQueryCollection query = context.Request.Query;
        MessageLevel level = Enum.TryParse(query["level"], true, out MessageLevel value) ? value : MessageLevel.Info;
        StringMatcher? filter = string.IsNullOrEmpty(query["filter"]) ? null : new StringMatcher(query["filter"]!);
        bool prefixSource = string.Equals(query["prefixSource"], "true", StringComparison.OrdinalIgnoreCase);

        // The client's close is read here, which ends the stream.
        Task receiving = Task.Run(async () =>
        {
            byte[] buffer = new byte[1024];

            try
            {
                while ((await socket.ReceiveAsync(buffer, closed.Token)).MessageType != WebSocketMessageType.Close)
                {
                }
            }
            finally
            {
                closed.Cancel();
            }
        });

        try
        {
            await SystemLogCache.StreamLogs(socket, closed.Token, filter, level, prefixSource);
        }
        catch (OperationCanceledException)
        {
        }

        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);

        await receiving.ContinueWith(_ => { });
    }
}
