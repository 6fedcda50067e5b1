/*
 * Keeps the configuration statically, set once by Initialize at startup, so the HQR connection
 * string is readable anywhere.
 */
namespace IposCoreWebApi
{
    public static class ConfigurationHelper
    {
        public static string? HQRConnectionString => Config.GetConnectionString("HQR");
        public static IConfiguration Config { get; private set; }

        public static void Initialize(IConfiguration configuration)
        {
            Config = configuration;
        }
    }
}
