namespace IposCore.Tests
{
    /// <summary>Runs DordeTor as the scheduler does, through Program.Main, over the test database.</summary>
    public static class DordeTorRun
    {
        /// <summary>
        /// Sets the given settings (ConnectionStrings:name) as environment variables, which override
        /// appsettings.json, has the configuration built again, and runs Main with the arguments.
        /// </summary>
        public static int Main(IDictionary<string, string> settings, params string[] args)
        {
            foreach (var setting in settings) Environment.SetEnvironmentVariable("ConnectionStrings__" + setting.Key, setting.Value);
            DordeTor.Program.Config = null;
            return DordeTor.Program.Main(args);
        }

        /// <summary>A new empty folder under the test run's folder.</summary>
        public static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ipos-tests", Hqr.Unique(name))).FullName;
    }
}
