/*
 * Authenticates every inbound gRPC call, whether unary, server-streaming, client-streaming or
 * duplex, before handing control to the service method. Reflection and health methods pass through
 * untouched. When RequireInboundGrpcAuthentication is off, a fixed local principal is set instead.
 * Otherwise, the bearer token from the call metadata is written into the HttpContext Authorization
 * header and validated through IAuthenticationService under the SpaceGate scheme. The token must
 * then carry both rocketphone:api and rocketphone:internal scopes, and the resulting principal
 * becomes HttpContext.User. Rejections reach the client as RpcException with Unauthenticated or
 * PermissionDenied.
 */
using System.Security.Claims;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CYVITIX.Guardian;

/// <summary>
/// Validates SpaceGate-issued bearer tokens on inbound gRPC calls and ensures
/// <see cref="IHttpContextAccessor.HttpContext"/>.User is populated for MVC gRPC controllers.
/// </summary>
public sealed class SpaceGateGrpcServerAuthenticationInterceptor : Interceptor
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IAuthenticationService _authenticationService;
    private readonly SpaceGateOptions _spaceGateOptions;
    private readonly ILogger<SpaceGateGrpcServerAuthenticationInterceptor> _logger;

    public SpaceGateGrpcServerAuthenticationInterceptor(
        IHttpContextAccessor httpContextAccessor,
        IAuthenticationService authenticationService,
        IOptions<SpaceGateOptions> spaceGateOptions,
        ILogger<SpaceGateGrpcServerAuthenticationInterceptor> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _authenticationService = authenticationService;
        // Null options fall back to a default SpaceGateOptions, so the default value of
        // RequireInboundGrpcAuthentication then decides whether tokens are checked.
        _spaceGateOptions = spaceGateOptions?.Value ?? new SpaceGateOptions();
        _logger = logger;
    }

    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request,
        ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        // Authentication finishes before the continuation, so a thrown RpcException keeps the
        // handler from running at all.
        await AuthenticateAsync(context).ConfigureAwait(false);
        return await continuation(request, context).ConfigureAwait(false);
    }

    public override async Task ServerStreamingServerHandler<TRequest, TResponse>(
        TRequest request,
        IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context,
        ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        await AuthenticateAsync(context).ConfigureAwait(false);
        await continuation(request, responseStream, context).ConfigureAwait(false);
    }

    public override async Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream,
        ServerCallContext context,
        ClientStreamingServerMethod<TRequest, TResponse> continuation)
    {
        await AuthenticateAsync(context).ConfigureAwait(false);
        return await continuation(requestStream, context).ConfigureAwait(false);
    }

    public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(
        IAsyncStreamReader<TRequest> requestStream,
        IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context,
        DuplexStreamingServerMethod<TRequest, TResponse> continuation)
    {
        await AuthenticateAsync(context).ConfigureAwait(false);
        await continuation(requestStream, responseStream, context).ConfigureAwait(false);
    }

    /// <summary>
    /// The check order matters: the exemption for tooling methods comes first, then the
    /// configuration switch, and only then token extraction, validation and the scope check.
    /// </summary>
    private async Task AuthenticateAsync(ServerCallContext context)
    {
        if (IsReflectionOrHealthMethod(context.Method))
        {
            return;
        }

        // When the switch is off, no token is read, even if the caller sends one.
        if (!_spaceGateOptions.RequireInboundGrpcAuthentication)
        {
            _logger.LogDebug(
                "Skipping inbound gRPC authentication for {Method} (SpaceGate:RequireInboundGrpcAuthentication=false)",
                context.Method);
            AssignLocalDevelopmentPrincipal();
            return;
        }

        var bearerToken = GetBearerToken(context);
        if (string.IsNullOrEmpty(bearerToken))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Missing gRPC Authorization bearer token."));
        }

        var httpContext = _httpContextAccessor.HttpContext
                          ?? throw new RpcException(new Status(StatusCode.Internal, "HttpContext is not available for gRPC authentication."));

        // The authentication handler reads the token from the HTTP request. Writing it here
        // replaces the incoming header value and normalises it to "Bearer <token>", even when the
        // client sent a bare token.
        httpContext.Request.Headers.Authorization = $"Bearer {bearerToken}";

        var authenticateResult = await _authenticationService
            .AuthenticateAsync(httpContext, SpaceGateAuthenticationExtensions.AuthenticationScheme)
            .ConfigureAwait(false);

        // A failed result and a principal-less result both map to Unauthenticated, and the failure
        // detail is not passed back to the caller.
        if (!authenticateResult.Succeeded || authenticateResult.Principal == null)
        {
            _logger.LogWarning("Inbound gRPC authentication failed for method {Method}", context.Method);
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid internal gRPC bearer token."));
        }

        // A valid token without the scopes gets PermissionDenied rather than Unauthenticated,
        // which separates an unknown caller from one that is not allowed.
        if (!HasRequiredMachineScope(authenticateResult.Principal))
        {
            _logger.LogWarning(
                "Inbound gRPC token missing required internal service scope for method {Method}. Scope claim: {Scope}",
                context.Method,
                authenticateResult.Principal.FindFirst("scope")?.Value ?? "(none)");
            throw new RpcException(new Status(StatusCode.PermissionDenied, "Token missing required internal service scope."));
        }

        // User is assigned only after every check passes, so a rejected call leaves it as it was.
        httpContext.User = authenticateResult.Principal;
    }

    /// <summary>
    /// Case-insensitive substring match on the full method path. "/grpc.health.v1.Health/Check"
    /// matches, and so does any path containing either text.
    /// </summary>
    private static bool IsReflectionOrHealthMethod(string method)
    {
        if (string.IsNullOrEmpty(method))
        {
            return false;
        }

        return method.Contains("ServerReflection", StringComparison.OrdinalIgnoreCase)
               || method.Contains("grpc.health", StringComparison.OrdinalIgnoreCase);
    }

    private void AssignLocalDevelopmentPrincipal()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
        {
            return;
        }

        // A user who is already authenticated is kept, so the local principal only replaces an
        // empty or anonymous one.
        if (httpContext.User?.Identity?.IsAuthenticated == true)
        {
            return;
        }

        // The scope claim holds both required scopes as one space-separated value, mirroring what
        // a real machine token is checked for.
        var identity = new ClaimsIdentity(
            new[]
            {
                new Claim("client_id", "local-dev"),
                new Claim("scope", "rocketphone:api rocketphone:internal")
            },
            SpaceGateAuthenticationExtensions.AuthenticationScheme);

        httpContext.User = new ClaimsPrincipal(identity);
    }

    /// <summary>
    /// Both scopes must be present, so a token with only rocketphone:api returns false.
    /// </summary>
    private static bool HasRequiredMachineScope(ClaimsPrincipal principal)
    {
        return ScopeClaimReader.HasScope(principal, "rocketphone:api")
               && ScopeClaimReader.HasScope(principal, "rocketphone:internal");
    }

    /// <summary>
    /// The header key is compared case-insensitively. A missing or blank value returns null. A
    /// value without the "Bearer " prefix is used whole, so "Bearer abc " and "abc" both yield
    /// "abc".
    /// </summary>
    private static string? GetBearerToken(ServerCallContext context)
    {
        var entry = context.RequestHeaders.FirstOrDefault(
            h => string.Equals(h.Key, "authorization", StringComparison.OrdinalIgnoreCase));

        if (entry == null || string.IsNullOrWhiteSpace(entry.Value))
        {
            return null;
        }

        if (!entry.Value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return entry.Value.Trim();
        }

        return entry.Value.Substring("Bearer ".Length).Trim();
    }
}
