/*
 * Hosts the API in memory through the shared ProgramHelpers registrations and checks the behaviour
 * seen from outside over HTTP. A separate sign-in server runs on a real loopback port to issue
 * bearer tokens. The test server reads its settings from an in-memory configuration. One WebHost
 * fixture is built once and shared by every test in the class. Test orders and customers types,
 * their handlers and two versioned controllers give the pipeline something to route to. Serilog
 * writes to a static collecting sink, so tests can assert on what the logging and validation steps
 * recorded.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using dalrimex.CQRS.Base.Query;
using dalrimex.Core.Exceptions;
using dalrimex.Core.Extensions;
using dalrimex.Core.Helpers;
using dalrimex.Infrastructure.Command;
using dalrimex.Sieve.Models;
using FluentValidation;
using Hellang.Middleware.ProblemDetails;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Sieve.Exceptions;
using SignInStandIn;

namespace dalrimex.Core.Tests;

/// <summary>
/// Besides its own fields the command carries ObjectVersion, which the logging step writes after
/// the type name and which IsEmpty ignores.
/// </summary>
public record CreateOrder : Command<string>
{
    public string? Name { get; init; }
    public int? Quantity { get; init; }
}

public class CreateOrderValidator : AbstractValidator<CreateOrder>
{
    /// <summary>
    /// Because the rule stops at the first failure, a missing Name yields a single error from the
    /// NotNull check rather than one per check.
    /// </summary>
    public CreateOrderValidator() =>
        Extensions.Validation.AbstractValidatorExtensions.CascadeStopNotNullNotEmptyWithMessage<CreateOrder, string>(RuleFor(x => x.Name)!, "Name is required");
}

public class CreateOrderHandler : IRequestHandler<CreateOrder, string>
{
    /// <summary>
    /// A static counter shared by all requests. Interlocked keeps the increments exact when
    /// requests run concurrently, and a test reads it to prove that a refused command never reached
    /// the handler.
    /// </summary>
    public static int Handled;
    public Task<string> Handle(CreateOrder request, CancellationToken cancellationToken) =>
        Task.FromResult($"created {request.Name} #{Interlocked.Increment(ref Handled)}");
}

public record GetOrder(string Id) : QueryBase<string>;

public class GetOrderHandler : IRequestHandler<GetOrder, string>
{
    public Task<string> Handle(GetOrder request, CancellationToken cancellationToken) => Task.FromResult($"order {request.Id}");
}

[ApiController, ApiVersion("1.0"), Route("api/orders")]
public class OrdersController(IMediator mediator, ILogger<OrdersController> logger) : ControllerBase
{
    [HttpGet("list")]
    public string[] List()
    {
        // AddPagination writes the values as separate Pagination-PageSize, Pagination-PageNumber
        // and Pagination-TotalCount response headers.
        Response.Headers.AddPagination(new PaginationResponse { PageSize = 2, PageNumber = 3, TotalCount = 9 });
        return ["a", "b"];
    }

    [HttpGet("{id}")]
    public Task<string> Get(string id) => mediator.Send(new GetOrder(id));

    [HttpPost]
    public Task<string> Create(CreateOrder command) => mediator.Send(command);

    /// <summary>
    /// Each kind raises a different exception type so the problem-details mapping can be checked. A
    /// SieveException is answered with 400, and any unmapped exception with 500.
    /// </summary>
    [HttpGet("fail/{kind}")]
    public void Fail(string kind) => throw kind switch
    {
        "bad" => new HttpBadRequestException("bad"),
        "unauthorized" => new HttpUnauthorizedException(),
        "forbidden" => new HttpForbiddenException(),
        "missing" => new HttpNotFoundException(),
        "sieve" => new SieveException("sieve"),
        _ => new InvalidOperationException()
    };

    [Authorize, HttpGet("me")]
    public string[] Me()
    {
        logger.LogInformation("Who am I");
        // TryGetIdentityUserId returns a nullable Guid, so without an identifier ToString gives ""
        // just like the missing "sub" fallback.
        return [User.TryGetIdentityUserId().ToString(), User.FindFirst("sub")?.Value ?? ""];
    }
}

[ApiController, ApiVersion("2.0"), Route("api/customers")]
public class CustomersController : ControllerBase
{
    [HttpGet]
    public string Get() => "customer";
}

public static class CollectedLogs
{
    /// <summary>
    /// Static so that the instance Serilog creates through configuration and the one the tests
    /// query are the same.
    /// </summary>
    public static readonly Sink Events = new();

    public sealed class Sink : ILogEventSink
    {
        public readonly List<LogEvent> All = [];
        /// <summary>
        /// Requests can log at the same time, so both writing and searching lock the list.
        /// </summary>
        public void Emit(LogEvent logEvent) { lock (All) All.Add(logEvent); }
        public LogEvent[] Find(string text) { lock (All) return All.Where(e => e.RenderMessage().Contains(text)).ToArray(); }
    }

    /// <summary>
    /// Serilog finds this extension by name in the assembly listed under Serilog:Using, which is
    /// how the WriteTo entry in the configuration reaches it.
    /// </summary>
    public static LoggerConfiguration Collected(this LoggerSinkConfiguration configuration) => configuration.Sink(Events);
}

public sealed class WebHost : IAsyncLifetime
{
    public WebApplication SignIn = null!;
    public WebApplication App = null!;
    public HttpClient Client = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port. The server has to be started before
        // its real address can be read from Urls for the configuration below.
        SignIn = SignInStandInServer.Create("http://127.0.0.1:0");
        await SignIn.StartAsync();

        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CorsConfiguration:CorsAllowOrigins:0"] = "https://app.example",
            ["ApiConfiguration:IdentityServerBaseUrl"] = SignIn.Urls.Single(),
            ["ApiConfiguration:OidcApiName"] = "api",
            ["SwaggerConfiguration:Title"] = "Shop",
            ["Serilog:Using:0"] = typeof(WebHost).Assembly.GetName().Name,
            ["Serilog:WriteTo:0:Name"] = nameof(CollectedLogs.Collected)
        });
        var services = builder.Services;
        ProgramHelpers.AddCorsServices(services, builder.Configuration);
        ProgramHelpers.AddCQRS(services, [typeof(WebHost)]);
        services.AddControllers().AddApplicationPart(typeof(WebHost).Assembly);
        services.AddApiVersioning(o => o.AssumeDefaultVersionWhenUnspecified = true).AddVersionedApiExplorer();
        ProgramHelpers.AddSwaggerServices(services, builder.Configuration, Path.ChangeExtension(typeof(WebHost).Assembly.Location, ".xml"));
        ProblemDetailsExtensions.AddProblemDetails(services, ProgramHelpers.ConfigureProblemDetailOptions);
        ProgramHelpers.AddAuthenticationServices(services, builder.Configuration);
        services.AddHttpContextAccessor();
        // Must run after the Serilog settings are added to the configuration, because the logger
        // is built from them.
        ProgramHelpers.UseSerilog(builder);

        App = builder.Build();
        // Problem details comes first so it can turn exceptions from every later stage into status
        // responses. Authentication has to come before authorization for the Authorize attribute
        // to see the user.
        App.UseProblemDetails();
        App.UseCors();
        App.UseAuthentication();
        App.UseAuthorization();
        App.UseSwagger();
        App.MapControllers();
        await App.StartAsync();
        // The test client sends requests in memory to the test server, with no network port
        // involved.
        Client = App.GetTestClient();
    }

    public async Task DisposeAsync()
    {
        // The API is shut down before the sign-in server it gets tokens from.
        await App.DisposeAsync();
        await SignIn.DisposeAsync();
    }
}

/// <summary>
/// The fixture is shared, so logs and the handler counter build up across tests. Each test tells
/// its own log entries apart by a distinct ObjectVersion or message.
/// </summary>
public class WebHostTests(WebHost host) : IClassFixture<WebHost>
{
    private HttpClient Client => host.Client;

    [Fact]
    public async Task Cors_allows_the_listed_origin_and_exposes_pagination_and_location()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/orders/list") { Headers = { { "Origin", "https://app.example" } } };
        var response = await Client.SendAsync(request);
        Assert.Equal("https://app.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(["Location", "Pagination-PageNumber", "Pagination-PageSize", "Pagination-TotalCount"],
            response.Headers.GetValues("Access-Control-Expose-Headers").SelectMany(v => v.Split(',')).Order());
        Assert.Equal(["2", "3", "9"], new[] { "PageSize", "PageNumber", "TotalCount" }.Select(h => response.Headers.GetValues("Pagination-" + h).Single()));

        // A preflight from an origin that is not listed gets no Access-Control-Allow-Origin
        // header.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/orders/list")
        {
            Headers = { { "Origin", "https://evil.example" }, { "Access-Control-Request-Method", "GET" } }
        };
        Assert.False((await Client.SendAsync(preflight)).Headers.Contains("Access-Control-Allow-Origin"));
    }

    [Fact]
    public async Task Queries_and_commands_reach_their_handlers_through_validation_and_logging()
    {
        Assert.Equal("order 5", await Client.GetStringAsync("/api/orders/5"));
        // The lower-case property names still bind, and objectVersion 7 is what makes the two log
        // lines below unique.
        var created = await Client.PostAsJsonAsync("/api/orders", new { name = "pen", objectVersion = 7 });
        Assert.StartsWith("created pen", await created.Content.ReadAsStringAsync());
        Assert.Single(CollectedLogs.Events.Find("Handling \"dalrimex.Core.Tests.CreateOrder\":7."));
        Assert.Single(CollectedLogs.Events.Find("Handled \"dalrimex.Core.Tests.CreateOrder\":7 in"));

        var handled = CreateOrderHandler.Handled;
        // With Name missing, validation refuses the command with 422, and the handler counter must
        // stay unchanged.
        var refused = await Client.PostAsJsonAsync("/api/orders", new { quantity = 2, objectVersion = 8 });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, refused.StatusCode);
        var problem = await refused.Content.ReadFromJsonAsync<JsonElement>();
        var error = Assert.Single(problem.GetProperty("errors").GetProperty("Name").EnumerateArray());
        // Each error in the problem body is listed under its property name and carries
        // technicalMessage and errorCode fields.
        Assert.Equal(("Name is required", "NotNullValidator"), (error.GetProperty("technicalMessage").GetString(), error.GetProperty("errorCode").GetString()));
        Assert.Equal(handled, CreateOrderHandler.Handled);
        Assert.Single(CollectedLogs.Events.Find("Error while handling \"dalrimex.Core.Tests.CreateOrder\":8"));

        // ObjectVersion alone still counts as empty, and Quantity 0 counts as set because only
        // null is empty. Naming a property excludes it from the check.
        Assert.True(new CreateOrder { ObjectVersion = 3 }.IsEmpty());
        Assert.False(new CreateOrder { Quantity = 0 }.IsEmpty());
        Assert.True(new CreateOrder { Name = "x" }.IsEmpty(nameof(CreateOrder.Name)));
    }

    [Fact]
    public async Task Exceptions_answer_with_their_status()
    {
        string[] kinds = ["bad", "unauthorized", "forbidden", "missing", "sieve", "other"];
        // All six requests run concurrently. Both the sieve failure and the bad request give 400,
        // and the unmapped exception gives 500.
        var statuses = await Task.WhenAll(kinds.Select(async k => (int)(await Client.GetAsync($"/api/orders/fail/{k}")).StatusCode));
        Assert.Equal([400, 401, 403, 404, 400, 500], statuses);
    }

    [Fact]
    public async Task Bearer_tokens_of_the_sign_in_service_for_this_api_are_accepted_and_logged_with_their_subject()
    {
        using var signIn = new HttpClient { BaseAddress = new Uri(host.SignIn.Urls.Single()) };
        var user = Guid.NewGuid();
        // Asks the sign-in server's /token endpoint for a token with the given audience and, if
        // requested, the user as subject. With a null audience no Authorization header is sent at
        // all.
        async Task<HttpResponseMessage> Me(string? audience, bool withSubject = true)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/orders/me");
            if (audience is not null)
                request.Headers.Authorization = new("Bearer", await signIn.GetStringAsync($"/token?{(withSubject ? $"sub={user}&" : "")}aud={audience}"));
            return await Client.SendAsync(request);
        }

        Assert.Equal([user.ToString(), user.ToString()], await (await Me("api")).Content.ReadFromJsonAsync<string[]>());
        // A token for another audience and a missing token are both refused, because the Me action
        // requires an authorized user.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Me("other")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Me(null)).StatusCode);

        // Properties added by the logger configuration: the subject as SubClaim, plus the pod and
        // environment values. POD_NAME falls back to "NoPodName" when the environment variable is
        // unset.
        var logged = CollectedLogs.Events.Find("Who am I").Single().Properties;
        Assert.Equal(user.ToString(), logged["SubClaim"].ToString());
        Assert.Equal(Environment.GetEnvironmentVariable("POD_NAME") ?? "NoPodName", ((ScalarValue)logged["POD_NAME"]).Value);
        Assert.True(logged.ContainsKey("NODE_NAME") && logged.ContainsKey("POD_NAMESPACE") && logged.ContainsKey("POD_IP") && logged.ContainsKey("EnvironmentName"));
        Assert.Equal(["", ""], await (await Me("api", withSubject: false)).Content.ReadFromJsonAsync<string[]>());
    }

    [Fact]
    public async Task Swagger_has_one_document_per_version_with_its_controllers()
    {
        // Ordinal ordering sorts "{" after letters, which fixes the expected order of the paths.
        async Task<string[]> Paths(string version) => (await Client.GetFromJsonAsync<JsonElement>($"/swagger/{version}/swagger.json"))
            .GetProperty("paths").EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).ToArray();

        // The versioned explorer puts each controller only in the document of its own API version.
        Assert.Equal(["/api/orders", "/api/orders/fail/{kind}", "/api/orders/list", "/api/orders/me", "/api/orders/{id}"], await Paths("v1.0"));
        Assert.Equal(["/api/customers"], await Paths("v2.0"));
    }
}
