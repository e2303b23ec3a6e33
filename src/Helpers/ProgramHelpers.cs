/*
 * Startup helpers that register CORS, MediatR with a domain event bus, versioned Swagger, JWT
 * bearer authentication, problem-details mapping and Serilog. Most of them bind their own
 * configuration section to a typed object before registering services. AddSwaggerServices needs
 * API versioning registered beforehand, because it resolves IApiVersionDescriptionProvider at call
 * time. UseSerilog needs IHttpContextAccessor registered for its enricher.
 */
using dalrimex.Core.Base.DomainEvent;
using dalrimex.Core.Configuration;
using dalrimex.Core.Exceptions;
using dalrimex.Core.Extensions;
using dalrimex.Core.Extensions.Host;
using dalrimex.Core.Interfaces.DomainEvent;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Sieve.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Swashbuckle.AspNetCore.SwaggerGen;
using Hellang.Middleware.ProblemDetails;
using Serilog;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using dalrimex.CQRS.Helpers;

namespace dalrimex.Core.Helpers;

public static class ProgramHelpers
{
    public static IServiceCollection AddCorsServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Get returns null when the section is absent, so this policy requires the
        // CorsConfiguration section to exist.
        var corsConfiguration = configuration.GetSection("CorsConfiguration").Get<CorsConfiguration>();

        services.AddCors(options =>
        {
            options.AddDefaultPolicy(builder =>
            {
                // The policy allows either every origin or only the listed origins, never both.
                if (corsConfiguration.CorsAllowAnyOrigin)
                {
                    builder.AllowAnyOrigin();
                }
                else
                {
                    builder.WithOrigins(corsConfiguration.CorsAllowOrigins);
                }

                builder.AllowAnyHeader();
                builder.AllowAnyMethod();
                Extensions.CorsPolicyBuilderExtensions.WithExposedPaginationHeaders(builder);
                // Exposing Location lets browser scripts read it from a cross-origin response, for
                // example after a create.
                builder.WithExposedHeaders(HeaderNames.Location);
            });
        });
        return services;
    }

    public static IServiceCollection AddCQRS(this IServiceCollection services, Type[] types)
    {
        // Registers MediatR handlers from the assemblies of the given marker types, then binds
        // IDomainEventBus.
        return services.AddMediatR(types)
            .UseMediatRAsEventDomainDispatcher();
    }

    public static void AddSwaggerServices(this IServiceCollection services, IConfiguration configuration, string xmlPath)
    {
        var swaggerConfiguration = configuration.GetSection(nameof(SwaggerConfiguration)).Get<SwaggerConfiguration>();
        // The version list is read once, here, so versions registered after this call get no
        // Swagger document.
        var versionProvider = services.BuildServiceProvider().GetRequiredService<IApiVersionDescriptionProvider>();

        services.AddSwaggerGen(options =>
        {
            // Builds one document per API version, named v plus the version, e.g. 1.0 gives
            // document v1.0 titled "<Title> 1.0".
            foreach (var version in versionProvider.ApiVersionDescriptions.Select(x => x.ApiVersion))
                options.SwaggerDoc(
                $"v{version}",
                new()
                {
                    Title = $"{swaggerConfiguration.Title} {version}",
                    Version = version.ToString()
                });

            // An endpoint goes into a document only when its controller class, or a base class,
            // carries an ApiVersionAttribute listing that version. Endpoints without method info
            // and unversioned controllers appear in no document.
            options.DocInclusionPredicate((version, desc) =>
            {
                if (!desc.TryGetMethodInfo(out MethodInfo methodInfo))
                    return false;

                var versions = methodInfo.DeclaringType!
                    .GetCustomAttributes(true)
                    .OfType<ApiVersionAttribute>()
                    .SelectMany(attr => attr.Versions);

                // The document name is rebuilt the same way as above, so v1.0 matches only
                // attribute version 1.0.
                return versions.Any(v => $"v{v}" == version);
            });

            options.DescribeAllParametersInCamelCase();
            options.UseInlineDefinitionsForEnums();
            options.SupportNonNullableReferenceTypes();
            options.IncludeXmlComments(xmlPath, includeControllerXmlComments: true);
            // Full type names keep schema ids distinct across namespaces, and + becomes a dot, so
            // Outer+Inner becomes Outer.Inner.
            options.CustomSchemaIds(type => type.ToString().Replace("+", "."));
        });
    }

    public static void ConfigureProblemDetailOptions(this ProblemDetailsOptions options)
    {
        options.GetTraceId = ctx => ctx.TraceIdentifier;
        // Called by class name so it reaches the ValidationException mapping rather than this
        // method, which has the same signature.
        ProblemDetailExtensions.ConfigureProblemDetailOptions(options);

        options.MapToStatusCode<HttpBadRequestException>(StatusCodes.Status400BadRequest);
        options.MapToStatusCode<SieveException>(StatusCodes.Status400BadRequest);
        options.MapToStatusCode<HttpUnauthorizedException>(StatusCodes.Status401Unauthorized);
        options.MapToStatusCode<HttpForbiddenException>(StatusCodes.Status403Forbidden);
        options.MapToStatusCode<HttpNotFoundException>(StatusCodes.Status404NotFound);
        // Catch-all that answers 500 for exception types without a more specific mapping.
        options.MapToStatusCode<Exception>(StatusCodes.Status500InternalServerError);
    }

    public static void AddAuthenticationServices(this IServiceCollection services, IConfiguration configuration)
    {
        var apiConfiguration = configuration.GetSection(nameof(ApiConfiguration)).Get<ApiConfiguration>();

        // Makes Bearer the default scheme and validates tokens against the configured authority
        // and audience.
        services.AddAuthentication("Bearer")
            .AddJwtBearer("Bearer", options =>
            {
                options.Authority = apiConfiguration.IdentityServerBaseUrl;
                options.RequireHttpsMetadata = apiConfiguration.RequireHttpsMetadata;
                options.Audience = apiConfiguration.OidcApiName;
                // The JwtSecurityTokenHandler validates into the JwtSecurityToken that GetUserInfo reads.
                options.UseSecurityTokenValidators = true;
                // Accepts expired tokens for only 5 seconds, instead of the library default of
                // five minutes.
                options.TokenValidationParameters.ClockSkew = TimeSpan.FromSeconds(5);
                options.Events = new JwtBearerEvents
                {
                    OnTokenValidated = GetUserInfo
                };
            });
    }

    public static IHostBuilder UseSerilog(this WebApplicationBuilder builder)
    {
        // Sources added later override earlier ones, so environment variables win over both
        // Serilog files, and the environment-specific file wins over serilog.json.
        builder.Configuration
           .AddJsonFile($"serilog.json", optional: true, reloadOnChange: false)
           .AddJsonFile($"serilog.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: false)
           .AddEnvironmentVariables();

        // The logger reads its settings from the host configuration, which includes the files
        // added above.
        return builder.Host.UseSerilog((context, services, config) =>
            config.ReadFrom.Configuration(context.Configuration)
                .Enrich.WithEnvironmentName()
                .Enrich.WithKubernetesProperties()
                .Enrich.With(new JwtSubClaimEnricher(services.GetRequiredService<IHttpContextAccessor>())));
    }

    private static IServiceCollection UseMediatRAsEventDomainDispatcher(this IServiceCollection services)
    {
        // Transient, so each resolution gets a new DomainEventBusBase.
        services.AddTransient<IDomainEventBus, DomainEventBusBase>();
        return services;
    }

    private static Task GetUserInfo(TokenValidatedContext context)
    {
        // The handler's inbound claim mapping turns sub into the name-identifier claim that
        // GetIdentityUserId reads, so this puts the raw sub back. Tokens without a subject, or of
        // another token type, leave the principal unchanged.
        if (context.Principal?.Identity is ClaimsIdentity identity
            && context.SecurityToken is System.IdentityModel.Tokens.Jwt.JwtSecurityToken jwtToken
            && jwtToken.Payload.Sub is not null)
            identity.AddClaim(new Claim("sub", jwtToken.Payload.Sub));

        return Task.CompletedTask;
    }
}
