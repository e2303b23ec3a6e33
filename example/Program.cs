// A short microservice wired with dalrimex.Core: products on PostgreSQL, a definitions endpoint and one command.
using dalrimex.Core.Configuration;
using dalrimex.Core.Extensions.Persistence;
using dalrimex.Core.Helpers;
using Example;
using Hellang.Middleware.ProblemDetails;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var configuration = builder.Configuration;

ProgramHelpers.AddCorsServices(services, configuration);
// Handlers and validators are found by scanning the assemblies of the types given, here this
// program's own, which holds those in Shop.cs.
ProgramHelpers.AddCQRS(services, [typeof(Program)]);
services.AddControllers();
services.AddApiVersioning(o => o.AssumeDefaultVersionWhenUnspecified = true).AddVersionedApiExplorer();
ProgramHelpers.AddSwaggerServices(services, configuration, Path.ChangeExtension(typeof(Program).Assembly.Location, ".xml"));
ProblemDetailsExtensions.AddProblemDetails(services, ProgramHelpers.ConfigureProblemDetailOptions);
ProgramHelpers.AddAuthenticationServices(services, configuration);
services.AddHttpContextAccessor();
// The delegate tells the health check whether a synchronisation is running; DefinitionsTests show
// that true reports Degraded, so this service never does.
StartupHelpers.AddHealthChecks(services, configuration, () => false);
StartupHelpers.AddRedis(services, configuration);
services.AddDbContext<ShopContext>(o => o.UseNpgsql(configuration.GetConnectionString(Constants.ConnectionStrings.Default)!.BuildDataSource()));
ProgramHelpers.UseSerilog(builder);

var app = builder.Build();
// AddDbContext registers ShopContext as scoped, so it is taken from a scope that is disposed here,
// and EnsureCreatedAsync makes the schema from the model before any request is served.
using (var scope = app.Services.CreateScope())
    await scope.ServiceProvider.GetRequiredService<ShopContext>().Database.EnsureCreatedAsync();

// UseProblemDetails comes first so errors thrown by later middleware and controllers become
// problem responses, and authentication must run before authorization.
app.UseProblemDetails();
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.UseSwagger();
app.MapControllers();
app.MapHealthChecks(Constants.HealthCheck.EndpointUI);
app.Run();
