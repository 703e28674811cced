/*
 * A user name and password that a UrlDefinition can carry, both supplied through the constructor.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class HttpAuthentication
    {
        public HttpAuthentication(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; set; }

        public string Password { get; set; }

       
    }
}
