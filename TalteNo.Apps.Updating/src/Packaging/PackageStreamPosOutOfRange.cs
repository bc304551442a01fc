/*
 * Exception derived from FunctionException that records the current position, the requested target
 * position and the length, all as BytesCount, plus an optional inner exception.
 */
using TalteNo.Core.CSharp;
using TalteNo.Core.IO;
using System;

namespace TalteNo.Apps.Updating.Packaging
{
    public class PackageStreamPosOutOfRange : FunctionException
    {
        public BytesCount CurrentPos { get; }
        public BytesCount TargetPos { get; }
        public BytesCount Length { get; }

        public PackageStreamPosOutOfRange(BytesCount currentPos, BytesCount targetPos, BytesCount length, Exception inner = null)
               : base("", inner)
        {
            CurrentPos = currentPos;
            TargetPos = targetPos;
            Length = length;
        }
    }
}
