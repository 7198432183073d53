/*
 * Holds a single application identifier constant, exposed as Id.
 */
namespace Elvitia.Mail.Host;

public static class FenvinorMailApp
{
    public const string Id = "YOUR_APP_ID";
}
