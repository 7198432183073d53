using Microsoft.AspNetCore.Authentication;

namespace Elvitia.Host.Console.Authentication
{
    /// <summary>
    /// The scheme uses only the base scheme options; there are none of its own.
    /// </summary>
    public class ElvitiaAuthenticationOptions : AuthenticationSchemeOptions
    {
    }
}
