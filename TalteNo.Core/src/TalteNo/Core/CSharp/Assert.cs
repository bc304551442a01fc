using System;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Internal condition checks; a failed check is a programming error and throws
    /// <see cref="UnpredictedCondition"/>.
    /// </summary>
    public static class Assert
    {
        public static void IsNotNull<T>(T value)
        {
            if (value == null)
            {
                throw new UnpredictedCondition("Value of type " + typeof(T).Name + " is null.");
            }
        }

        /// <summary>
        /// Checks a value that a delegate has returned.
        /// </summary>
        public static void IsNotNullFromDelegate<T>(T value)
        {
            if (value == null)
            {
                throw new UnpredictedCondition("Delegate returned null value of type " + typeof(T).Name + ".");
            }
        }

        public static void IsTrue(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new UnpredictedCondition(message ?? "Condition is false.");
            }
        }

        public static void IsFalse(bool condition, string message = null)
        {
            if (condition)
            {
                throw new UnpredictedCondition(message ?? "Condition is true.");
            }
        }

        public static void IsValid<T>(T value) where T : struct, IValidatedStruct
        {
            if (!value.IsValid)
            {
                throw new UnpredictedCondition("Value of type " + typeof(T).Name + " is not valid.");
            }
        }
    }
}
