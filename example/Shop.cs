/*
 * Builds a small product service on dalrimex.Core: a Product entity in ShopContext, a
 * CreateProduct command with its validator and handler, a definitions query, and a controller over
 * them. The controller reads the product list from ShopContext directly. It sends creation and
 * definitions through MediatR, which passes CreateProduct to CreateProductHandler and
 * ShopDefinitions to ShopDefinitionsHandler. Saving goes through DbContextBase, which
 * DomainEventTests show stamps the audit fields and publishes domain events.
 */
using dalrimex.Core.Application.Queries;
using dalrimex.Core.Base;
using dalrimex.Core.Configuration;
using dalrimex.Core.Domain;
using dalrimex.Core.Dtos.Responses;
using dalrimex.Core.Extensions;
using dalrimex.Core.Extensions.Persistence;
using dalrimex.Core.Interfaces.DomainEvent;
using dalrimex.Core.Interfaces.Entity;
using dalrimex.Infrastructure.Command;
using dalrimex.Sieve.Models;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Example;

public class Product : Entity, IAuditable
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string LastModifiedBy { get; set; } = "";
    public DateTime LastModifiedAt { get; set; }
}

public class ShopContext(DbContextOptions<ShopContext> options, IDomainEventBus bus, IHttpContextAccessor http) : DbContextBase(options, bus, http)
{
    public DbSet<Product> Products => Set<Product>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Product>(b =>
        {
            // DomainEvents is left out of the model so EF Core does not try to map the event list
            // as a column or relation.
            b.Ignore(x => x.DomainEvents);
            // DomainEventTests show this gives the audit columns defaults, so a row inserted by
            // plain SQL still gets System and the current time.
            b.AddAuditableProperties();
        });
        modelBuilder.ApplyPostgresNamingConventions();
    }
}

public record CreateProduct : Command<CreatedDto>
{
    public string? Name { get; init; }
}

public class CreateProductValidator : AbstractValidator<CreateProduct>
{
    public CreateProductValidator() => RuleFor(x => x.Name).CascadeStopNotNullNotEmptyWithMessage<CreateProduct, CreatedDto>("A product needs a name.");
}

public class CreateProductHandler(ShopContext db) : IRequestHandler<CreateProduct, CreatedDto>
{
    public async Task<CreatedDto> Handle(CreateProduct request, CancellationToken cancellationToken)
    {
        var product = new Product { Name = request.Name! };
        db.Products.Add(product);
        await db.SaveChangesAsync(cancellationToken);
        // Id is read after the save; EF Core gives a Guid key a value when the entity is added, so
        // it holds the new row's key.
        return new CreatedDto(product.Id);
    }
}

public record ShopDefinitions : MicroserviceGetDefinitions.Query;

public class ShopDefinitionsHandler(ShopContext db) : MicroserviceGetDefinitions.Handler<ShopDefinitions>(db)
{
    /// <summary>
    /// Only the request is passed, so unlike the handler in DefinitionsTests no schema or type is
    /// left out.
    /// </summary>
    public override Task<List<MicroserviceGetDefinitions.EntityDefinitionsDto>> Handle(ShopDefinitions request, CancellationToken cancellationToken) =>
        Handle(request);
}

[ApiController, ApiVersion("1.0"), Route("api/products")]
public class ProductsController(IMediator mediator, ShopContext db) : ControllerBase
{
    /// <summary>Lists the products, with the paging headers.</summary>
    [HttpGet]
    public async Task<List<Product>> List()
    {
        var products = await db.Products.OrderBy(p => p.Name).ToListAsync();
        // Everything is one page. With 7 products the headers say page 1, page size 7, total 7;
        // with none, the page size is 0.
        Response.Headers.AddPagination(new PaginationResponse { PageSize = products.Count, PageNumber = 1, TotalCount = products.Count });
        return products;
    }

    /// <summary>Creates a product; needs a bearer token of the sign-in service.</summary>
    [Authorize, HttpPost]
    public Task<CreatedDto> Create(CreateProduct command) => mediator.Send(command);

    /// <summary>Describes the tables of this service.</summary>
    [HttpGet(Constants.Definition.Path)]
    public Task<List<MicroserviceGetDefinitions.EntityDefinitionsDto>> Definitions() => mediator.Send(new ShopDefinitions
    {
        TableResources = new Dictionary<Type, (Type, string)> { [typeof(Product)] = (typeof(ProductsController), nameof(List)) },
        TablesOtherMicroservices = new Dictionary<Type, string>()
    });
}
