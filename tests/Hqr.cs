using DevExpress.Xpo;
using DevExpress.Xpo.DB;

namespace IposCore.Tests
{
    /// <summary>The test database that scripts/test.sh starts and names in ConnectionStrings__HQR.</summary>
    public static class Hqr
    {
        public static string ConnectionString => Environment.GetEnvironmentVariable("ConnectionStrings__HQR")
            ?? throw new InvalidOperationException("Run the tests with scripts/test.sh, which starts the HQR database.");

        /// <summary>A unit of work of its own, for the rows a test makes and reads back.</summary>
        public static UnitOfWork UnitOfWork() => new UnitOfWork(XpoDefault.GetDataLayer(ConnectionString, AutoCreateOption.SchemaAlreadyExists));

        /// <summary>A text no other test uses, for codes and names.</summary>
        public static string Unique(string prefix = "T") => prefix + Guid.NewGuid().ToString("N")[..8];
    }
}
