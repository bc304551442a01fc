/*
 * Argument guards that throw ArgNotValid for a validated struct whose IsValid is false and
 * ArgCantBeNull for a null reference. The nullable overloads accept a missing value and check only
 * a present one. The array overloads fail if any element fails, so an empty array passes, and a
 * default-constructed struct fails because its IsValid stays false.
 */
using System.Linq;

namespace TalteNo.Core.CSharp
{
    public static class Arg
    {
        public static void IsValid<T>(T value, string argName) where T : struct, IValidatedStruct
        {
            if (!value.IsValid)
            {
                throw new ArgNotValid(argName);
            }
        }

        public static void IsValid<T>(T? value, string argName) where T : struct, IValidatedStruct
        {
            if (value.HasValue)
            {
                if (!value.Value.IsValid)
                {
                    throw new ArgNotValid(argName);
                }
            }
        }

        public static void IsValid<T>(ImmutableArray<T> value, string argName) where T : struct, IValidatedStruct
        {
            if (value.Any(x => !x.IsValid))
            {
                throw new ArgNotValid(argName);
            }
        }

        /// <summary>
        /// Null elements are skipped, and only elements that hold a value are checked.
        /// </summary>
        public static void IsValid<T>(ImmutableArray<T?> value, string argName) where T : struct, IValidatedStruct
        {
            if (value.Any(x => x.HasValue && !x.Value.IsValid))
            {
                throw new ArgNotValid(argName);
            }
        }

        public static void IsNotNull<T>(T value, string argName) where T : class
        {
            if (value == null)
            {
                throw new ArgCantBeNull(argName);
            }
        }
    }

    /// <summary>
    /// Both error types build their message from the argument name passed to the guard.
    /// </summary>
    public sealed class ArgCantBeNull : FunctionExecutionError
    {
        public ArgCantBeNull(string name) : base("Argument " + name + " is null, but it can't be.")
        {
        }
    }

    public sealed class ArgNotValid : FunctionExecutionError
    {
        public ArgNotValid(string name) : base("Argument " + name + " is not valid.")
        {
        }
    }
}
