/*
 * Holds a request header name and value as Text after checking that both are valid Text values.
 * Validate adds no rules, so header names and values are otherwise unchecked;
 * GetHttpStreamedResponse adds them without header validation. The Modify methods return new
 * copies that go through the same checks.
 */
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    public struct HttpRequestHeader : IValidatedStruct
    {
        public static string Validate(Text name, Text value)
        {
            return null;
        }

        public Text Name { get; }

        public Text Value { get; }

        public bool IsValid { get; }

        /// <summary>
        /// Throws if either argument fails its own Text validation; IsValid separates constructed
        /// headers from default ones.
        /// </summary>
        public HttpRequestHeader(Text name, Text value)
        {
            Arg.IsValid(name, nameof(name));
            Arg.IsValid(value, nameof(value));

            var validationFailure = Validate(name, value);
            if (validationFailure != null)
            {
                throw new ValidationFailed(validationFailure);
            }

            Name = name;
            Value = value;
            IsValid = true;
        }

        public HttpRequestHeader ModifyName(Text newName)
        {
            return new HttpRequestHeader(newName, Value);
        }

        public HttpRequestHeader ModifyValue(Text newValue)
        {
            return new HttpRequestHeader(Name, newValue);
        }

        public override string ToString()
        {
            return $"{{" +
                   $"\"Name\" = {Name}, " +
                   $"\"Value\" = {Value}" +
                   $"}}";
        }
    }
}
