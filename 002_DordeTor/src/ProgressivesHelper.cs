using System;
using System.Linq;
using System.Security.Cryptography;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using IposCoreXPO.HQR;

namespace DordeTor
{
    /// <summary>
    /// Card and voucher barcodes drawn from the Progressives counters, in a unit of work of their
    /// own so the counter is taken in its own transaction.
    /// </summary>
    public static class ProgressivesHelper
    {
        public static IDataLayer CreateSimpleDataLayer(out IDisposable[] objectsToDisposeOnDisconnect, string connectionString)
        {
            ReflectionDictionary dictionary = new ReflectionDictionary();
            dictionary.GetDataStoreSchema(typeof(Contacts).Assembly);
            return XpoDefault.GetDataLayer(connectionString, dictionary, AutoCreateOption.SchemaAlreadyExists, out objectsToDisposeOnDisconnect);
        }

        /// <summary>
        /// Increments the keyTable counter and builds an EAN-13 from the prefix (default "04"),
        /// the counter and two random digits, e.g. prefix 04, counter 57, random 3 gives
        /// "04" + "00000057" + "3" and its check digit.
        /// </summary>
        public static string GenerateNewCardBarcodeEAN13(UnitOfWork transactionUnitOfWork, string keyTable, string prefix)
        {
            prefix ??= "04";
            if (!int.TryParse(prefix, out _) || prefix.Length > 3)
            {
                throw new Exception("The configured barcode " + prefix + " is not valid. It must be numeric with a maximum of 3 characters");
            }

            transactionUnitOfWork.ExecuteQuery("UPDATE Progressives SET Counter = Counter + 1 WHERE KeyTable = @keyTable AND StoreId = 0 AND CashRegister = 0 AND KeyYear = 0",
                new QueryParameterCollection(new OperandValue(keyTable)), new string[] { "@keyTable" });

            Progressives progressive = transactionUnitOfWork.Query<Progressives>().FirstOrDefault(x => x.KeyTable == keyTable && x.StoreId == 0 && x.CashRegister == 0 && x.KeyYear == 0);
            if (progressive == null)
            {
                throw new Exception(keyTable + " Progressive not set");
            }

            string randomSequence = RandomNumberGenerator.GetInt32(99).ToString();
            // One character is kept for the yearly part, which is always 0 here.
            int counterLength = 13 - (prefix.Length + randomSequence.Length + 1);
            string barcode = prefix + progressive.Counter.ToString().PadLeft(counterLength, '0') + randomSequence;

            int sum = 0;
            for (int i = barcode.Length; i >= 1; i--)
            {
                int digit = barcode[i - 1] - '0';
                sum += i % 2 == 0 ? digit * 3 : digit;
            }
            return barcode + (10 - sum % 10) % 10;
        }
    }
}
