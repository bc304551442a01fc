/*
 * Declares a delegate that parses a Text value into a Hash.
 */
using TalteNo.Core;
using TalteNo.Core.IO.Hashing;

namespace TalteNo.Apps.Remote
{
    public delegate Hash ParseAppRemoteHashDelegate(Text value);
}
