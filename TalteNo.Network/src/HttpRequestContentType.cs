namespace TalteNo.Network
{
    public enum HttpRequestContentType
    {
        ApplicationXWWWFormUrlEncoded,
        MultipartFormData,
    }
}
