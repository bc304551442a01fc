/*
 * Names the two methods a request can use, GET and POST.
 */
namespace TalteNo.Network
{
    public enum HttpRequestMethod
    {
        Get,
        Post
    }
}
