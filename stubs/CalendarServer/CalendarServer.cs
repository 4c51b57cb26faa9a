// Stand-in for the calendar servers: serves, on loopback, only the routes the plug-ins' own client
// code calls, from a JSON data file or from what a test hands it. Each section of the data (graph,
// google, ews) belongs to the routes of one server.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CalendarServer;

public sealed class CalendarServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private CalendarServer(WebApplication app, Uri httpAddress, Uri? httpsAddress)
    {
        _app = app;
        HttpAddress = httpAddress;
        HttpsAddress = httpsAddress;
    }

    /// <summary>Base address of the plain HTTP routes (Graph, Google), e.g. http://127.0.0.1:5080/.</summary>
    public Uri HttpAddress { get; }

    /// <summary>Base address of the HTTPS routes (EWS), when a certificate was given.</summary>
    public Uri? HttpsAddress { get; }

    /// <summary>Starts serving <paramref name="data"/>; port 0 picks a free port.</summary>
    public static async Task<CalendarServer> StartAsync(JsonObject data, int httpPort = 0, X509Certificate2? certificate = null, int httpsPort = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            if (certificate != null)
                kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        GraphRoutes.Map(app, data["graph"] as JsonObject ?? new JsonObject());
        GoogleRoutes.Map(app, data["google"] as JsonObject ?? new JsonObject());
        EwsRoutes.Map(app, data["ews"] as JsonObject ?? new JsonObject());
        await app.StartAsync();

        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses
            .Select(a => new Uri(a.Replace("[::]", "127.0.0.1").TrimEnd('/') + "/")).ToArray();
        return new CalendarServer(app,
            addresses.First(a => a.Scheme == Uri.UriSchemeHttp),
            addresses.FirstOrDefault(a => a.Scheme == Uri.UriSchemeHttps));
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    /// <summary>The routes of <paramref name="prefix"/>, answering 401 to a request without a Bearer token listed in the data's "tokens".</summary>
    internal static RouteGroupBuilder MapBearerGroup(WebApplication app, string prefix, JsonObject data)
    {
        var tokens = (data["tokens"] as JsonArray ?? []).Select(t => "Bearer " + (string)t!).ToArray();
        return app.MapGroup(prefix).AddEndpointFilter((context, next) =>
            tokens.Contains((string?)context.HttpContext.Request.Headers.Authorization) ? next(context) : ValueTask.FromResult<object?>(Results.Unauthorized()));
    }

    /// <summary>
    /// calendar-server --data FILE [--port N] [--cert FILE.pfx [--cert-password P] [--https-port N]]
    /// </summary>
    public static async Task Main(string[] args)
    {
        string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var dataFile = Option("--data") ?? throw new ArgumentException("--data FILE is required");
        var data = JsonNode.Parse(await File.ReadAllTextAsync(dataFile))!.AsObject();
        var certFile = Option("--cert");
        var certificate = certFile == null ? null : X509CertificateLoader.LoadPkcs12FromFile(certFile, Option("--cert-password"));
        await using var server = await StartAsync(data, int.Parse(Option("--port") ?? "0"), certificate, int.Parse(Option("--https-port") ?? "0"));
        Console.WriteLine("Serving " + dataFile + " at " + server.HttpAddress + (server.HttpsAddress != null ? " and " + server.HttpsAddress : ""));
        await server._app.WaitForShutdownAsync();
    }
}
