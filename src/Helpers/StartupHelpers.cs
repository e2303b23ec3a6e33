/*
 * Extension methods that set up the web host: a default CORS policy, MediatR with a transient
 * domain-event bus, one Swagger document per API version, exception-to-status mapping for problem
 * details, health checks, JWT bearer authentication, a Redis distributed cache and Serilog.
 * Several of them bind a configuration section named after its configuration type.
 * AddSwaggerServices needs API versioning and its explorer registered before it is called.
 * UseSerilog needs IHttpContextAccessor to be resolvable when the logger is built.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using dalrimex.Core.Extensions.Host;
using dalrimex.CQRS.Helpers;
using dalrimex.Core.Configuration;
using dalrimex.Core.Interfaces.DomainEvent;
using dalrimex.Core.Exceptions;
using Hellang.Middleware.ProblemDetails;
using MediatR;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Serilog;
using Sieve.Exceptions;
using Swashbuckle.AspNetCore.SwaggerGen;
using dalrimex.Core.Base.DomainEvent;

namespace dalrimex.Core.Helpers;

public static class StartupHelpers
{
    public static IServiceCollection AddCorsServices(this IServiceCollection services, IConfiguration configuration)
    {
        var corsConfiguration = configuration.GetSection(nameof(CorsConfiguration)).Get<CorsConfiguration>();
        services.AddCors(options =>
        {
            options.AddDefaultPolicy(builder =>
            {
                // Either every origin is allowed, or only the configured list is.
                if (corsConfiguration.CorsAllowAnyOrigin)
                    builder.AllowAnyOrigin();
                else
                    builder.WithOrigins(corsConfiguration.CorsAllowOrigins);
                // Both branches allow any header and method and expose the pagination headers so
                // browser scripts can read them.
                builder
                    .AllowAnyHeader()
                    .AllowAnyMethod()
                    .WithExposedPaginationHeaders();
            });
        });

        return services;
    }

    public static IServiceCollection AddCQRS(this IServiceCollection services, Type[] types)
    {
        // Registers MediatR handlers from the assemblies that contain the given types.
        services.AddMediatR(types);
        services.UseMediatRAsEventDomainDispatcher();
        return services;
    }
    
    public static void AddSwaggerServices(this IServiceCollection services, IConfiguration configuration, string xmlPath)
    {
        var swaggerConfiguration = configuration.GetSection(nameof(SwaggerConfiguration)).Get<SwaggerConfiguration>();
            
        // Builds a temporary provider so the version list is known before AddSwaggerGen runs.
        var versionProvider = services.BuildServiceProvider().GetRequiredService<IApiVersionDescriptionProvider>();

        services.AddSwaggerGen(options =>
        {
            // One document per version, named "v" plus the version. For example, version 1.0 gives
            // "v1.0" with the title "<Title> 1.0".
            foreach (var version in versionProvider.ApiVersionDescriptions.Select(x => x.ApiVersion))
                options.SwaggerDoc($"v{version}", new()
                {
                    Title = $"{swaggerConfiguration.Title} {version}",
                    Version = version.ToString()
                });

            // An action joins a document only when ApiVersion attributes on its declaring type
            // (inherited ones included) list a version whose "v"-prefixed text equals the document
            // name. Actions without method info are left out, and attributes placed only on the
            // method are not read.
            options.DocInclusionPredicate((version, desc) =>
            {
                if (!desc.TryGetMethodInfo(out var methodInfo))
                    return false;

                var versions = methodInfo.DeclaringType
                    .GetCustomAttributes(true)
                    .OfType<ApiVersionAttribute>()
                    .SelectMany(attr => attr.Versions);

                return versions.Any(v => $"v{v}" == version);
            });

            options.DescribeAllParametersInCamelCase();
            options.UseInlineDefinitionsForEnums();
            options.SupportNonNullableReferenceTypes();
            options.IncludeXmlComments(xmlPath, true);
            // Nested type names use "+". Replacing it turns Outer+Inner into Outer.Inner, so
            // nested types with the same short name get distinct schema ids.
            options.CustomSchemaIds(type => type.ToString().Replace("+", "."));
        });
    }
    
    public static void ConfigureProblemDetailOptions(this ProblemDetailsOptions options)
    {
        options.GetTraceId = ctx => ctx.TraceIdentifier;
        // Shared defaults are applied before the mappings added here.
        Extensions.ProblemDetailExtensions.ConfigureProblemDetailOptions(options);
        options.MapToStatusCode<HttpBadRequestException>(StatusCodes.Status400BadRequest);
        options.MapToStatusCode<SieveException>(StatusCodes.Status400BadRequest);
        options.MapToStatusCode<HttpUnauthorizedException>(StatusCodes.Status401Unauthorized);
        options.MapToStatusCode<HttpForbiddenException>(StatusCodes.Status403Forbidden);
        options.MapToStatusCode<HttpNotFoundException>(StatusCodes.Status404NotFound);
        // Catch-all for any other exception type, added after the specific mappings.
        options.MapToStatusCode<Exception>(StatusCodes.Status500InternalServerError);
    }
    
    public static IServiceCollection AddHealthChecks(this IServiceCollection services, IConfiguration configuration,
        Func<bool> isSynchroRunning)
    {
        // The service check calls isSynchroRunning on every probe and reports Degraded while it
        // returns true, Healthy otherwise. The database check runs SELECT 1 against the "Database"
        // connection string. Tags let endpoints filter by application or kind.
        services.AddHealthChecks()
            .AddCheck($"{Constants.HealthCheck.ApplicationName}-service",
                () => isSynchroRunning() ? HealthCheckResult.Degraded() : HealthCheckResult.Healthy(),
                new[] { Constants.HealthCheck.ApplicationName, "service" })
            .AddNpgSql(
                configuration.GetConnectionString("Database"),
                "SELECT 1;",
                name: $"{Constants.HealthCheck.ApplicationName}-database",
                tags: new[] { Constants.HealthCheck.ApplicationName, "database" });
        return services;
    }

    public static void AddAuthenticationServices(this IServiceCollection services, IConfiguration configuration)
    {
        var apiConfiguration = configuration.GetSection(nameof(ApiConfiguration)).Get<ApiConfiguration>();
        // "Bearer" is both the default scheme and the JWT handler's scheme.
        services.AddAuthentication("Bearer")
            .AddJwtBearer("Bearer", options =>
            {
                options.Authority = apiConfiguration.IdentityServerBaseUrl;
                options.RequireHttpsMetadata = apiConfiguration.RequireHttpsMetadata;
                options.Audience = apiConfiguration.OidcApiName;
                // The JwtSecurityTokenHandler validates into the JwtSecurityToken that GetUserInfo reads.
                options.UseSecurityTokenValidators = true;
                // Allows only 5 seconds of clock drift when checking token lifetimes, instead of
                // the much larger default.
                options.TokenValidationParameters.ClockSkew = TimeSpan.FromSeconds(5);
                // After validation succeeds, GetUserInfo adds the subject claim to the principal.
                options.Events = new JwtBearerEvents
                {
                    OnTokenValidated = GetUserInfo
                };
            });
    }
    
    public static IServiceCollection AddRedis(this IServiceCollection services, IConfiguration configuration)
    {
        var redisConfiguration = configuration.GetSection(nameof(RedisConfiguration)).Get<RedisConfiguration>();
        services.AddStackExchangeRedisCache(options =>
        {
            options.Configuration = configuration.GetConnectionString("Redis");
            // The instance name prefixes every cache key in the shared Redis.
            options.InstanceName = redisConfiguration.InstanceName;
        });
    
        return services;
    }

    public static IHostBuilder UseSerilog(this IHostBuilder host)
    {
        // Reads sinks and levels from app configuration, then adds the environment name,
        // Kubernetes properties and the JWT subject. The subject comes from the current request
        // via IHttpContextAccessor.
        host.UseSerilog((context, services, config) =>
            config.ReadFrom.Configuration(context.Configuration)
                .Enrich.WithEnvironmentName()
                .Enrich.WithKubernetesProperties()
                .Enrich.With(new JwtSubClaimEnricher(services.GetRequiredService<IHttpContextAccessor>())));
        return host;
    }

    private static IServiceCollection UseMediatRAsEventDomainDispatcher(this IServiceCollection services)
    {
        services.AddTransient<IDomainEventBus, DomainEventBusBase>();
        return services;
    }

    private static Task GetUserInfo(TokenValidatedContext context)
    {
        // Runs only when the identity is a ClaimsIdentity, the token is a JwtSecurityToken and its
        // payload has a sub. Otherwise nothing is added. The token is that type because
        // UseSecurityTokenValidators is set.
        if (context.Principal?.Identity is ClaimsIdentity claimsIdentity
            && context.SecurityToken is System.IdentityModel.Tokens.Jwt.JwtSecurityToken jwt
            && jwt.Payload.Sub is not null)
        {
            claimsIdentity.AddClaim(new Claim("sub", jwt.Payload.Sub));
        }
        // Finishes synchronously, so a completed task is returned.
        return Task.CompletedTask;
    }
}
