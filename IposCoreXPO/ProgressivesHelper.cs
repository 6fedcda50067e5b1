using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using IposCoreXPO.HQR;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace IposCoreXPO
{
    public class ProgressivesHelper
    {
        public static IDataLayer CreateSimpleDataLayer(out IDisposable[] objectsToDisposeOnDisconnect, string connectionString)
        {
            // Xpo data layer
            ReflectionDictionary dictionaryXpo = new ReflectionDictionary();

            // IMPORTANT: GetDataStoreSchema has been called by 'dbClient' with that option so don't enable it on IposCore: try to use only one assembly (so Tables have a prefix like [IPOSHQR.dbo.xx]
            dictionaryXpo.GetDataStoreSchema(typeof(Contacts).Assembly);

            // IUnitOfWork
            return DevExpress.Xpo.XpoDefault.GetDataLayer(connectionString, dictionaryXpo, DevExpress.Xpo.DB.AutoCreateOption.SchemaAlreadyExists, out objectsToDisposeOnDisconnect);
        }

        public static string GenerateNewCardBarcodeEAN13(UnitOfWork transactionUnitOfWork, string keyTable, string prefix)
        {
            if (prefix == null)
            {
                prefix = "04";
            }
            if (!int.TryParse(prefix, out _) || prefix.Length > 3)
            {
                // check prefix
                throw new Exception("The configured barcode " + prefix + " is not valid. It must be numeric with a maximum of 3 characters");
            }

            transactionUnitOfWork.ExecuteQuery("UPDATE Progressives SET Counter = Counter + 1 WHERE KeyTable = @keyTable AND StoreId = 0 AND CashRegister = 0 AND KeyYear = 0",
                new QueryParameterCollection(new OperandValue(keyTable)), new string[] { "@keyTable" });

            Progressives progressive = transactionUnitOfWork.Query<Progressives>().FirstOrDefault(x => x.KeyTable == keyTable && x.StoreId == 0 && x.CashRegister == 0 && x.KeyYear == 0);
            if (progressive == null)
            {
                throw new Exception(keyTable + " Progressive not set");
            }

            // +1 because yearly 0 => 99999
            int keyYearLength = 1;
            string counter = progressive.Counter.ToString();
            // create a random number to push the card sequence in order to avoid "last card used" hacks.
            string randomSuffix = RandomNumberGenerator.GetInt32(99).ToString("00");
            // lenght for new progressive
            int extraSpaceToPad = 13 - (prefix.Length + randomSuffix.Length + keyYearLength);
            if (extraSpaceToPad < 0 || extraSpaceToPad > 13)
            {
                throw new Exception("The calculate barcode lenght is invalid. Check the barcode prefix for FidelityCard/Voucher");
            }
            string barCode = prefix + counter.PadLeft(extraSpaceToPad, '0') + randomSuffix;

            return CalculateEan13(barCode);
        }

        /// <summary>
        /// Appends the EAN-13 check digit to a 12-digit body.
        /// </summary>
        public static string CalculateEan13(string input12char)
        {
            int sum = 0;
            for (int i = input12char.Length; i >= 1; i--)
            {
                int digit = Convert.ToInt32(input12char.Substring(i - 1, 1));
                if (i % 2 == 0)
                {
                    sum = sum + digit * 3;
                }
                else
                {
                    sum = sum + digit;
                }
            }
            int checkDigit = (10 - (sum % 10)) % 10;
            return $"{input12char}{checkDigit}";
        }
    }
}
