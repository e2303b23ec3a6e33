using System.Reflection;

using dalrimex.Infrastructure.Command;

namespace dalrimex.Core.Extensions
{
    public static class CommandExtension
    {
        /// <summary>
        /// Check if each property of a command is null or string empty
        /// </summary>
        /// <typeparam name="T">The return type of the command</typeparam>
        /// <param name="command"></param>
        /// <param name="excludesProperties">Properties that should not be verify</param>
        /// <returns>A bool that indicate if the command is empty or not</returns>
        public static bool IsEmpty<T>(this Command<T> command, params string[] excludesProperties)
        {
            // Only string and Nullable<T> properties are checked, so non-nullable value types and
            // reference-type properties never make a command count as non-empty.
            var properties = command.GetType().GetProperties()
                .Where(p => p.PropertyType == typeof(string) || Nullable.GetUnderlyingType(p.PropertyType) != null)
                .Where(p => IsNotNavigationProperty(p.PropertyType))
                .ToList();

            if (excludesProperties != null)
            {
                properties = properties.Where(p => !excludesProperties.Contains(p.Name)).ToList();
            }

            var isEmpty = true;
            // Stops at the first property holding a value; a command with no checked properties
            // counts as empty.
            for (int i = 0; i < properties.Count && isEmpty; i++)
            {
                var property = properties[i];
                var value = property.GetValue(command);

                // Strings count as empty when null or empty, nullable values only when null.
                isEmpty = property.PropertyType == typeof(string) ? string.IsNullOrEmpty(value?.ToString()) : value == null;
            }

            return isEmpty;
        }

        /// <summary>
        /// Check if a property is not a navigation property that EFCore could generate on save
        /// </summary>
        /// <param name="type">The type of the property</param>
        /// <returns>A bool indicating if the property is a navigation one</returns>
        private static bool IsNotNavigationProperty(Type type)
        {
            var nullableType = Nullable.GetUnderlyingType(type);

            if (nullableType != null)
            {
                return IsNotNavigationProperty(nullableType);
            }

            // Non-nullable value types reach here only through the nullable unwrap above, because
            // the first filter already admits only strings and nullables.
            return type.IsValueType || type.Equals(typeof(string));
        }
    }
}
