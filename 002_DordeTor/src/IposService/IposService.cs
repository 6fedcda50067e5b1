/*
 * Loads per-partner NLog settings from shared configuration and raises a not-found error for
 * entities missing from HQR.
 */
using Microsoft.Extensions.Configuration;
using NLog.Extensions.Logging;
using System;
using System.IO;
using NLog;

namespace DordeTor.IposService
{
  public class IposService
  {
    public IposService()
    {

    }

    public void InitLogger(string partner)
    {
      try
      {
        // Configuration is built once and shared via Program.Config; environment variables, added
        // last, override the optional appsettings.json.
        if (Program.Config == null)
          Program.Config = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory())
              .AddJsonFile("appsettings.json", true, true)
                           .AddEnvironmentVariables()
              .Build();

        //Adding Loggin configuration
        LogManager.Configuration = new NLogLoggingConfiguration(Program.Config.GetSection("logger" + partner));
      }
      catch (Exception ex)
      {
        // Errors are logged, not rethrown, so logging keeps its previous setup.
        LogHelper.LogError("Error reading logger configuration", ex);
      }

    }

    public void RaiseEntityNotExists(string entityName, string value)
    {
      throw new Exception(entityName + " with ExternalId " + value + " does not exist in HQR");
    }

  }
}
