/*
 * Function exception signalling an invalid app auth key; it carries only an optional inner
 * exception.
 */
namespace TalteNo.Apps
{
    using System;
    
    public class InvalidAppAuthKey
        : TalteNo.Core.CSharp.FunctionException
    {


        public InvalidAppAuthKey(Exception inner = null)
            : base("", inner)
        {

        }
    }
}
