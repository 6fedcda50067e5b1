/*
 * Reads the partner and operation from the command line, builds the configuration once, and passes
 * the HQR connection string to that partner's manager, whose Run does the work. Exit code 0 means
 * the operation returned. Exit code 1 means bad arguments, an unknown partner, or an exception,
 * which is logged.
 */
using System;
using System.IO;
using DordeTor.Dalvifen;
using Microsoft.Extensions.Configuration;

namespace DordeTor
{
    public class Program
    {
        /// <summary>The settings the managers read: appsettings.json, then environment variables.</summary>
        public static IConfiguration Config { get; set; }

        /// <summary>
        /// DordeTor PARTNER OPERATION [objectId]: runs one operation of one partner's manager.
        /// </summary>
        public static int Main(string[] args)
        {
            // Both partner and operation are required; the object id is optional.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: DordeTor <PARTNER> <OPERATION> [objectId]");
                return 1;
            }

            // ??= keeps a Config assigned before Main runs, so a caller can supply its own
            // settings.
            Config ??= new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddEnvironmentVariables()
                .Build();
            string connectionString = Config.GetConnectionString("HQR");
            string operation = args[1];

            try
            {
                // Matching is exact and case-sensitive, so "mirodor" falls to the default branch.
                switch (args[0])
                {
                    case "DALMERIO":
                        new SAPFileManager(connectionString).Run(operation);
                        break;
                    case "SHPAP":
                        new ShopifyIOManager(null, connectionString).Run(operation);
                        break;
                    case "MIRODOR":
                        new SalesforceIOManager(connectionString).Run(operation);
                        break;
                    case "DALVIFEN":
                        // Only DALVIFEN takes the optional third argument, and it passes null when
                        // that argument is absent.
                        new DalvifenIOManager(connectionString).Run(operation, args.Length > 2 ? args[2] : null);
                        break;
                    default:
                        Console.Error.WriteLine($"Unknown partner '{args[0]}'");
                        return 1;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
                return 1;
            }
            return 0;
        }
    }
}
