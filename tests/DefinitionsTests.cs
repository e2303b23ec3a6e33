/*
 * Tests MicroserviceGetDefinitions over a small EF Core model, and the health checks of
 * StartupHelpers. DefinitionsHandler leaves out the private schema and the Secret type, and passes
 * Product and OrderFilters on to the base handler. The first test reads which tables remain and
 * how each one's fields, custom filters, foreign keys and routes are described. The second checks
 * the health status against PostgreSQL with a good and a wrong password and while synchronising.
 */
using dalrimex.Core.Application.Queries;
using dalrimex.Core.Helpers;
using dalrimex.Sieve.Attributes;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using static dalrimex.Core.Application.Queries.MicroserviceGetDefinitions;

namespace dalrimex.Core.Tests;

public enum Status { Open, Closed }
public class Customer { public Guid Id { get; set; } public string Name { get; set; } = ""; }
public class Product { public Guid Id { get; set; } }
public class Secret { public Guid Id { get; set; } }
public class Hidden { public Guid Id { get; set; } }

public class Order
{
    public Guid Id { get; set; }
    public int? Number { get; set; }
    public Status Status { get; set; }
    public Customer Customer { get; set; } = null!;
    public Product? Product { get; set; }
}

public class OrderFilters
{
    /// <summary>
    /// Each CustomFilter adds a field of its name to its entity's definition, so typeof(bool?)
    /// shows as a nullable Boolean.
    /// </summary>
    [CustomFilter("IsLate", typeof(bool?))]
    public IQueryable<Order> IsLate(IQueryable<Order> source, string op, string[] values) => source;

    [CustomFilter("HasName", typeof(string))]
    public IQueryable<Customer> HasName(IQueryable<Customer> source, string op, string[] values) => source;
}

[Route("api/shop")]
public class ShopController : ControllerBase
{
    [HttpGet("orders")] public void Orders() { }
    /// <summary>
    /// The leading slash makes this route absolute, so the controller's api/shop prefix is not put
    /// in front of it.
    /// </summary>
    [HttpGet("/absolute/products")] public void Products() { }
}

public class DefinitionsContext(DbContextOptions<DefinitionsContext> options) : DbContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Order>();
        modelBuilder.Entity<Secret>();
        // This table is left out through its private schema, as Secret is through its type.
        modelBuilder.Entity<Hidden>().ToTable("hidden", "private");
    }
}

public record Definitions : Query;

public class DefinitionsHandler(DefinitionsContext db) : Handler<Definitions>(db)
{
    public override Task<List<EntityDefinitionsDto>> Handle(Definitions request, CancellationToken cancellationToken) =>
        Handle(request, ["private"], [typeof(Secret)], [typeof(Product)], typeof(OrderFilters));
}

public class DefinitionsTests
{
    [Fact]
    public async Task Definitions_describe_fields_filters_links_and_routes_of_the_tables_left()
    {
        var services = new ServiceCollection().AddDbContext<DefinitionsContext>(o => o.UseNpgsql("Host=127.0.0.1"));
        ProgramHelpers.AddCQRS(services, [typeof(DefinitionsTests)]);
        var mediator = services.BuildServiceProvider().GetRequiredService<IMediator>();

        var definitions = (await mediator.Send(new Definitions
        {
            TableResources = new Dictionary<Type, (Type, string)> { [typeof(Order)] = (typeof(ShopController), "Orders"), [typeof(Product)] = (typeof(ShopController), "Products") },
            TablesOtherMicroservices = new Dictionary<Type, string> { [typeof(Customer)] = "/customers/api", [typeof(Order)] = "/ignored" }
        })).ToDictionary(d => d.Name);

        // Customer and Product come in through Order's navigations, while Secret and Hidden are
        // gone.
        Assert.Equal(["Customer", "Order", "Product"], definitions.Keys.Order());
        var order = definitions["Order"];
        // Navigations become Id fields: the required Customer gives a non-nullable CustomerId and
        // the optional Product a nullable ProductId. An enum field reads Enum, with its type name
        // as resources.
        Assert.Equal(["CustomerId:Guid:False:", "Id:Guid:False:", "IsLate:Boolean:True:", "Number:Int32:True:", "ProductId:Guid:True:", "Status:Enum:False:Status"],
            order.Fields.Select(f => $"{f.Key}:{f.Type}:{f.IsNullable}:{f.Resources}").Order());
        // Product, passed in the handler's third list, keeps its ProductId field but is not listed
        // as a foreign key.
        Assert.Equal(["Customer"], order.ForeignKeys);
        // Order is both a local resource and listed for another service. The local route wins, so
        // /ignored is unused and IsExternal stays null.
        Assert.Equal(("api/shop/orders", (bool?)null), (order.Resources, order.IsExternal));
        // Customer has no local route, so it takes the other service's path and IsExternal is
        // true.
        Assert.Equal(("/customers/api", (bool?)true), (definitions["Customer"].Resources, definitions["Customer"].IsExternal));
        Assert.Contains(definitions["Customer"].Fields, f => f is { Key: "HasName", Type: "String", IsNullable: true });
        Assert.Equal("/absolute/products", definitions["Product"].Resources);
    }

    [Fact]
    public async Task Health_follows_the_synchronisation_and_the_database()
    {
        async Task<HealthStatus> Check(string database, bool synchronising)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection([new("ConnectionStrings:Database", database)]).Build();
            var services = new ServiceCollection().AddLogging();
            StartupHelpers.AddHealthChecks(services, configuration, () => synchronising);
            return (await services.BuildServiceProvider().GetRequiredService<HealthCheckService>().CheckHealthAsync()).Status;
        }

        var database = Services.Postgres + ";Database=postgres";
        Assert.Equal(HealthStatus.Healthy, await Check(database, false));
        Assert.Equal(HealthStatus.Degraded, await Check(database, true));
        // Replace puts wrong in front of the password, so Password=abc becomes Password=wrongabc
        // and sign-in fails.
        Assert.Equal(HealthStatus.Unhealthy, await Check(database.Replace("Password=", "Password=wrong"), false));
    }
}
