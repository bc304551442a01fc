/*
 * Exception carrying a MetaDataFormatVersion that cannot be handled; the version is kept in
 * Version and quoted in the message.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Serialization
{
    public class UnsupportedMetaDataFormatVersion : FunctionException
    {
        public MetaDataFormatVersion Version { get; }

        public UnsupportedMetaDataFormatVersion(MetaDataFormatVersion version, Exception inner = null) 
            : base($"Unsupported meta data version - '{version}'.", inner)
        {
            Version = version;
        }
    }
}
