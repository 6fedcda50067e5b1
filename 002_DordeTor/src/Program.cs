using System;
using Microsoft.Extensions.Configuration;

namespace DordeTor
{
    public class Program
    {
        /// <summary>The settings the managers read, built by IOManager.InitLogger on first use.</summary>
        public static IConfiguration Config { get; set; }

        public static int Main(string[] args)
        {
            Console.Error.WriteLine("DordeTor: the partner managers are not in the build yet.");
            return 1;
        }
    }
}
