/*
 * Carries one cookie string, given to the constructor, that a UrlDefinition can hold for
 * authentication.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class CookieAuthentication
    {
        public CookieAuthentication(string cookieString)
        {
            CookieString = cookieString;
        }

        public string CookieString { get; set; }
    }
}
