/*
 * A FunctionException subtype with a fixed message, caught by type.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class FileIsConflictingWithAppRootDir : FunctionException
    {
        public FileIsConflictingWithAppRootDir(Exception inner = null) : base("File is conflicting with app root dir.", inner)
        {
        }
    }
}
