/*
 * A FunctionException subtype with a fixed message, caught by its type.
 */
using System;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps
{
    public class FileIsConflictingWithAppNewRootDir : FunctionException
    {
        public FileIsConflictingWithAppNewRootDir(Exception inner = null) : base("File is conflicting with app new root dir.", inner)
        {
        }
    }
}
