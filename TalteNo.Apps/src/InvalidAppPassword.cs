/*
 * Function exception signalling an invalid app password; it carries only an optional inner
 * exception.
 */
namespace TalteNo.Apps
{
    using System;
    
    public class InvalidAppPassword
        : TalteNo.Core.CSharp.FunctionException
    {


        public InvalidAppPassword(Exception inner = null)
            : base("", inner)
        {

        }
    }
}
