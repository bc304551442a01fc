/*
 * Exception carrying four byte counts for handlers to inspect: a stream's current position and
 * length, and the start position and length of a file stream within it, with an optional inner
 * exception.
 */
using System;
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;

namespace TalteNo.Apps.Updating.Packaging
{
    public class PackageFileSourceStreamOutOfRange : FunctionException
    {
		public BytesCount StreamCurrentPos { get; }

		public BytesCount StreamLength { get; }

		public BytesCount FileStreamStartPos { get; }

		public BytesCount FileStreamLength { get; }

		public PackageFileSourceStreamOutOfRange(BytesCount streamCurrentPos, BytesCount streamLength, BytesCount fileStreamStartPos, BytesCount fileStreamLength, Exception inner = null) : base("", inner)
		{
			StreamCurrentPos = streamCurrentPos;
			StreamLength = streamLength;
			FileStreamStartPos = fileStreamStartPos;
			FileStreamLength = fileStreamLength;
		}
    }
}
