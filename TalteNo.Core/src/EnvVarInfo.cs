/*
 * Pairs a name with a value, each checked by Arg.IsValid. IsValid is set only by the constructor,
 * so a default instance reports false.
 */
using TalteNo.Core.CSharp;

namespace TalteNo.Core.IO
{
    /// <summary>
    /// An environment variable given to a started process.
    /// </summary>
    public struct EnvVarInfo : IValidatedStruct
    {
        public Text Name { get; }

        public Text Value { get; }

        public bool IsValid { get; }

        public EnvVarInfo(Text name, Text value) : this()
        {
            Arg.IsValid(name, nameof(name));
            Arg.IsValid(value, nameof(value));
            Name = name;
            Value = value;
            IsValid = true;
        }
    }
}
