// Stand-in for Ardalis.Specification.EntityFrameworkCore, which no registry serves here: WithSpecification
// on an IQueryable, handing on to the served Ardalis.Specification's criteria, order and paging evaluators.
namespace Ardalis.Specification.EntityFrameworkCore;

public class SpecificationEvaluator : ISpecificationEvaluator
{
    public static SpecificationEvaluator Default { get; } = new();

    /// <summary>
    /// Only criteria, ordering and paging are applied, unlike the library's default evaluator,
    /// which also applies includes, search, tracking and other specification options.
    /// </summary>
    private readonly IEvaluator[] _evaluators = [WhereEvaluator.Instance, OrderEvaluator.Instance, PaginationEvaluator.Instance];

    public IQueryable<TResult> GetQuery<T, TResult>(IQueryable<T> query, ISpecification<T, TResult> specification) where T : class
    {
        ArgumentNullException.ThrowIfNull(specification.Selector);
        return GetQuery(query, (ISpecification<T>)specification).Select(specification.Selector);
    }

    public IQueryable<T> GetQuery<T>(IQueryable<T> query, ISpecification<T> specification, bool evaluateCriteriaOnly = false) where T : class
    {
        foreach (var evaluator in _evaluators.Where(e => !evaluateCriteriaOnly || e.IsCriteriaEvaluator))
            query = evaluator.GetQuery(query, specification);
        return query;
    }
}

public static class QueryableExtensions
{
    public static IQueryable<TSource> WithSpecification<TSource>(this IQueryable<TSource> source,
        ISpecification<TSource> specification, ISpecificationEvaluator? evaluator = null) where TSource : class
        => (evaluator ?? SpecificationEvaluator.Default).GetQuery(source, specification);
}
