/*
 * Lets an Ardalis specification filter an in-memory sequence by wrapping it as a queryable and
 * reusing the Entity Framework Core evaluator.
 */
using System.Collections.Generic;

using Ardalis.Specification;
using Ardalis.Specification.EntityFrameworkCore;

namespace dalrimex.Core.Extensions
{
    public static class SpecificationExtensions
    {
        /// <summary>
        /// The evaluator is forwarded as given, null included.
        /// </summary>
        public static IEnumerable<TSource> WithSpecification<TSource>(
        this IEnumerable<TSource> enumerable,
        ISpecification<TSource> specification,
        ISpecificationEvaluator? evaluator = null) where TSource : class => QueryableExtensions.WithSpecification(enumerable.AsQueryable(), specification, evaluator);
    }
}
