using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using IposCoreXPO.HQR;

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

        /// <summary>A company as HQR holds it, with a type and a country: the supplier list reads them of every company.</summary>
        public static Companies Company(UnitOfWork uow, string type = "STO", Countries country = null) => new Companies(uow)
        {
            Code = Unique("C"), Type = new CompanyTypes(uow) { Code = type },
            CountryId = country ?? new Countries(uow) { Code = "IT", CodeISO2 = "IT", CodeISO3 = "ITA" },
        };

        /// <summary>A store as HQR holds it, of such a company: the store lists and exports read every store's company and its country.</summary>
        public static Stores Store(UnitOfWork uow, string code = null, Countries country = null) =>
            new Stores(uow) { Code = code ?? Unique("S"), CompanyId = Company(uow, "STO", country), OpenDate = new DateTime(2020, 1, 1) };
    }
}
