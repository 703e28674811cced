/*
 * A start URL with an optional relative target directory and cookie or HTTP credentials; each
 * AddUrl overload sets at most one.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class UrlDefinition
    {
        public string Url { get; set; }

        public string RelativeTargetDirectory { get; set; }

        public CookieAuthentication CookieAuthentication { get; set; }

        public HttpAuthentication HttpAuthentication { get; set; }
    }
}
