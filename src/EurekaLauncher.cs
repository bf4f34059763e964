using Eureka;

namespace EurekaLauncher
{
    public static class Launcher
    {
        // Starts the simulation host in the given language; with none, the host keeps its own.
        public static Application Start(string language)
        {
            Application app = new Application();
            if (language != null)
            {
                app.Language = language;
            }
            return app;
        }
    }
}
