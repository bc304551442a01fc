using TalteNo.Core.CSharp;

namespace TalteNo.Network
{
    /// <summary>
    /// Thrown when there is connection failure for example no internet connection is available.
    /// </summary>
    public class ConnectionFailure : FunctionException
    {
	    /// <summary>
	    /// The message is always empty, and any lower-level cause is carried as the inner
	    /// exception.
	    /// </summary>
	    public ConnectionFailure(System.Exception inner = null) : base("", inner)
        {
        }
    }
}
