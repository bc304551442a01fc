/*
 * Exception for text that could not be read as app metadata; it keeps the text and prints all of
 * it in its message.
 */
using System;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public class MetaDataDeserializeFailure : FunctionException
    {
        public Text Value { get; }

        public MetaDataDeserializeFailure(Text value, Exception inner = null) : base(
            $"Failed to deserialize meta data:\n{value}", inner)
        {
            Value = value;
        }
    }
}
