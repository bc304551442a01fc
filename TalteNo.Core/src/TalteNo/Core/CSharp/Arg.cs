using System.Linq;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Argument checks that throw ArgNotValid or ArgCantBeNull with the argument name.
    /// </summary>
    public static class Arg
    {
        public static void IsValid<T>(T v, string n) where T : struct, IValidatedStruct
        {
            if (!v.IsValid)
            {
                throw new ArgNotValid(n);
            }
        }

        /// <summary>
        /// A null nullable value is accepted. Only a value that is present is checked.
        /// </summary>
        public static void IsValid<T>(T? v, string n) where T : struct, IValidatedStruct
        {
            if (v.HasValue)
            {
                if (!v.Value.IsValid)
                {
                    throw new ArgNotValid(n);
                }
            }
        }

        /// <summary>
        /// An empty array passes. One invalid element rejects the whole argument.
        /// </summary>
        public static void IsValid<T>(ImmutableArray<T> v, string n) where T : struct, IValidatedStruct
        {
            if (v.Any(x => !x.IsValid))
            {
                throw new ArgNotValid(n);
            }
        }

        /// <summary>
        /// Null elements are allowed. Only elements that are present must be valid.
        /// </summary>
        public static void IsValid<T>(ImmutableArray<T?> v, string n) where T : struct, IValidatedStruct
        {
            if (v.Any(x => x.HasValue && !x.Value.IsValid))
            {
                throw new ArgNotValid(n);
            }
        }

        public static void IsNotNull<T>(T v, string n) where T : class
        {
            if (v == null)
            {
                throw new ArgCantBeNull(n);
            }
        }
    }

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
