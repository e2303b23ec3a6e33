// Stand-in for the Sieve package, which no registry serves here: only the members dalrimex.Core calls.
namespace Sieve.Exceptions
{
    public class SieveException : Exception
    {
        public SieveException() { }

        public SieveException(string message) : base(message) { }

        public SieveException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Sieve.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True for reference types and for Nullable&lt;T&gt;.
        /// </summary>
        public static bool IsNullable(this Type type) => !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
    }
}
