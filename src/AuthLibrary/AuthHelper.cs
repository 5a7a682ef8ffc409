// Signing in is not rebuilt here: the caller signs in and hands over its access token. This class
// holds what the OneNote API calls need: that token, and the API's address, which a setting can
// point at the OneNote stand-in (stubs/OneNoteService) on this machine.
namespace AuthLibrary
{
    public class AuthHelper
    {
        public AuthHelper(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }

        public string ApiUrl { get; set; } = "https://graph.microsoft.com/v1.0/me/onenote/";
    }
}
