/*
 * Declares a parameterless delegate that returns a country code as Text, or null.
 */
namespace TalteNo.Apps.Remote
{
    using TalteNo.Core;

    public delegate Text? GetCountryCodeDelegate();
}
