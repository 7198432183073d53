/*
 * Holds the audience value elvitia-mail, the same aud string the API description names.
 */
namespace Elvitia.Mail.Host;

public static class SsoValidator
{
    public const string Audience = "elvitia-mail";
}
