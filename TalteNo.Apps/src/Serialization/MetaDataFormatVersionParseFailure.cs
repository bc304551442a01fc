/*
 * Exception for text that is not a valid meta data format version; it keeps the text and quotes it
 * in its message.
 */
using System;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public class MetaDataFormatVersionParseFailure : FunctionException
    {
        public Text Value { get; }

        public MetaDataFormatVersionParseFailure(Text value, Exception inner = null) :
            base($"Invalid meta data format version - '{value}'.", inner)
        {
            Value = value;
        }
    }
}
