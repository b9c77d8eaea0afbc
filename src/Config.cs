/*
 * Where the services live. The clients read these base URLs in their constructors and register
 * them in Hosts, so callers set them before creating a client. Each must end in '/', since the
 * clients append paths such as "ClientScore/<id>" to the host's text.
 */
namespace BelriZa
{
    public static class Config
    {
        public static class Urls
        {
            public static string ScoreService = "http://localhost:5080/";

            public static string OnboardingService = "http://localhost:5080/";
        }
    }
}
