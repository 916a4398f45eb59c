using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Grpc.Core;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;
using Zitadel.StandIn;

namespace CYVITIX.Guardian.Tests;

/// <summary>
/// Every test class marked with this collection name receives the same Hosts instance, which xunit
/// creates once for the collection.
/// </summary>
[CollectionDefinition(Name)]
public sealed class HostsCollection : ICollectionFixture<Hosts>
{
    public const string Name = "hosts";
}

/// <summary>
/// The Zitadel stand-in and the example host, each run in-process with its own settings on a free
/// loopback port, the way the README starts them.
/// </summary>
public sealed class Hosts : IAsyncLifetime
{
    public const string AliceId = "6f1c2a3e-0b4d-4c1a-9e2f-1a2b3c4d5e01";
    public const string BobId = "7a2d3b4f-1c5e-4d2b-8f30-2b3c4d5e6f01";

    /// <summary>
    /// Resolved once, on first use of the type, by walking up from the test output directory.
    /// </summary>
    private static readonly string Root = FindRoot();

    /// <summary>
    /// Each of these properties calls FreeLoopbackUrl on its own, so every endpoint gets its own
    /// port probe when the fixture is constructed.
    /// </summary>
    public string Authority { get; } = FreeLoopbackUrl();
    public string GrpcUrl { get; } = FreeLoopbackUrl();
    public WebApplication StandIn { get; private set; } = null!;
    public WebApplication Example { get; private set; } = null!;
    /// <summary>
    /// BuildExample passes this base address to Kestrel's Rest endpoint, with the trailing slash
    /// trimmed, so this client always targets the example's REST port.
    /// </summary>
    public HttpClient Rest { get; } = new() { BaseAddress = new Uri(FreeLoopbackUrl()) };
    public LogCapture ExampleLog { get; } = new();

    public async Task InitializeAsync()
    {
        StandIn = Zitadel.StandIn.Program.Build(
        [
            "--contentRoot", Path.Combine(Root, "stubs", "Zitadel"),
            "--urls", Authority,
            "--Zitadel:Issuer", Authority
        ]);
        await StandIn.StartAsync();

        Example = BuildExample();
        // The capture is added after Build but before StartAsync, so lines logged while the
        // example starts are kept as well.
        Example.Services.GetRequiredService<ILoggerFactory>().AddProvider(ExampleLog);
        await Example.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Example.DisposeAsync();
        await StandIn.DisposeAsync();
    }

    /// <summary>The example with its own settings, pointed at the stand-in (with a trailing '/').</summary>
    public WebApplication BuildExample(params string[] settings) => global::CYVITIX.Guardian.Example.Program.Build(
    [
        "--contentRoot", Path.Combine(Root, "example"),
        "--SpaceGate:Authority", Authority + "/",
        "--Kestrel:Endpoints:Rest:Url", Rest.BaseAddress!.ToString().TrimEnd('/'),
        "--Kestrel:Endpoints:Grpc:Url", GrpcUrl,
        .. settings
    ]);

    /// <summary>A client_credentials token from the stand-in, for a client of its settings.</summary>
    public async Task<string> TokenAsync(string clientId, string scope = "")
    {
        // The Basic credentials are the client id and that id followed by "-secret". For example,
        // TokenAsync("acme-user") sends "acme-user:acme-user-secret" in Base64. The scope field is
        // sent even when it is empty.
        using var request = new HttpRequestMessage(HttpMethod.Post, Authority + "/oauth/v2/token")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(clientId + ":" + clientId + "-secret"))) },
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["scope"] = scope
            })
        };
        // The URI is absolute, so Rest's base address plays no part here; the client is only
        // reused.
        using var response = await Rest.SendAsync(request);
        // A non-2xx answer throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
    }

    /// <summary>A token signed with the stand-in's key: a valid one with one claim set otherwise.</summary>
    public string SignedToken(string claim, object value)
    {
        // The token is issued now and expires 300 seconds later.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object>
        {
            ["iss"] = Authority,
            ["sub"] = "acme-user-user",
            ["aud"] = new[] { "rp-api" },
            ["client_id"] = "acme-user",
            ["iat"] = now,
            ["exp"] = now + 300
        };
        // This replaces a default claim or adds a new one. For example, SignedToken("exp", now -
        // 60) yields a token that is valid in every other respect but has expired.
        claims[claim] = value;
        return StandIn.Services.GetRequiredService<TokenSigner>().Sign(claims);
    }

    /// <summary>Authenticates the "SpaceGate" scheme of the example, as its pipeline does.</summary>
    public async Task<AuthenticateResult> AuthenticateAsync(string token)
    {
        // The scope lets scoped services resolve for the handler, and it is disposed when the call
        // returns.
        using var scope = Example.Services.CreateScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Headers.Authorization = "Bearer " + token;
        // This runs only the scheme's handler, with no HTTP request or middleware. A failed
        // authentication comes back inside the result.
        return await context.AuthenticateAsync("SpaceGate");
    }

    /// <summary>GET on the example's REST endpoint; the answer's JSON, or default when refused.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> GetAsync(
        string path,
        string? token,
        params (string Name, string Value)[] headers)
    {
        // The relative path is resolved against Rest.BaseAddress.
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (token is not null)
        {
            // A null token sends no Authorization header, which gives an anonymous request.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }

        using var response = await Rest.SendAsync(request);
        // A refused answer's body is never read, so Body is the default JsonElement, whose
        // ValueKind is Undefined.
        return (response.StatusCode, response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<JsonElement>()
            : default);
    }

    private static string FreeLoopbackUrl()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped at once so that a host
        // can bind the port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // An ancestor directory of the test binaries must hold the solution file.
        while (!File.Exists(Path.Combine(directory.FullName, "CYVITIX.Guardian.slnx")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }
}

/// <summary>Keeps every log line a host writes.</summary>
public sealed class LogCapture : ILoggerProvider, ILogger
{
    /// <summary>
    /// A concurrent queue is used because a running host may log from several threads at once.
    /// </summary>
    public ConcurrentQueue<string> Lines { get; } = new();

    /// <summary>
    /// One instance serves every category, so category names are not kept.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Only the formatted message is stored, so the level, event id and exception are dropped.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Lines.Enqueue(formatter(state, exception));

    public void Dispose()
    {
    }
}

/// <summary>A gRPC call context for a method name and headers, to run the interceptor alone.</summary>
public sealed class FakeCallContext(string method, Metadata headers) : ServerCallContext
{
    protected override string MethodCore => method;
    protected override string HostCore => "127.0.0.1";
    protected override string PeerCore => "ipv4:127.0.0.1";
    /// <summary>
    /// MaxValue stands for a call with no deadline.
    /// </summary>
    protected override DateTime DeadlineCore => DateTime.MaxValue;
    protected override Metadata RequestHeadersCore => headers;
    protected override CancellationToken CancellationTokenCore => CancellationToken.None;
    protected override Metadata ResponseTrailersCore { get; } = new();
    protected override Status StatusCore { get; set; }
    protected override WriteOptions? WriteOptionsCore { get; set; }
    /// <summary>
    /// An empty auth context means the call carries no peer identity.
    /// </summary>
    protected override AuthContext AuthContextCore => new(null, new Dictionary<string, List<AuthProperty>>());

    /// <summary>
    /// Propagating the context to child calls is not supported here, and it throws if attempted.
    /// </summary>
    protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options) =>
        throw new NotSupportedException();

    /// <summary>
    /// Response headers written by the interceptor are discarded.
    /// </summary>
    protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
}
