/*
 * Declares enumerations nested in IOManager for entity kinds, order ownership and contact key
 * fields, plus a plain holder for the outcome of delivery document validation.
 */
using System.Security.Cryptography.X509Certificates;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using IposCoreXPO.HQR;
using NLog;

namespace DordeTor
{
    public partial class IOManager
    {
        /// <summary>
        /// Values have no explicit numbers, so they count up from zero in declaration order;
        /// inserting or reordering values shifts every later number.
        /// </summary>
        public enum ApiEntity {
            Products,
            Families,
            Subfamilies,
            CustomersIn,
            CustomersOut,
            Vats,
            Stores,
            MoneyMovementsOut,
            AccountantRegistrationOut,
            Prices,
            DeliveryDocumentsIn,
            EntranceGoodsOut,
            MovementsOut,
            DeliveryDocumentsOut,
            PromotionsOut,
            ProductsOut,
            StoresOut,
            TransactionsOut,
            FidelityCardsOut,
            ContactClustersIn,
            StoreVisitors,
            Orders,
            FidelityPoints,
            Stocks,
            Barcodes,
            Styles,
            Vouchers,
            GiftCardAdjustment,
            VoucherMovement,
            GiftCard,
            Virgo,
            Suppliers,
            PurchaseOrders,
            PickingList,
            OrdersOut,
            OrdersIn,
            StockIn
        }

        /// <summary>
        /// Ecommerce is zero, so an unset field of this type reads as Ecommerce.
        /// </summary>
        public enum OrderManagedBy
        {
            Ecommerce,
            IPos
        }

        /// <summary>
        /// ExternalId is zero and therefore the default value.
        /// </summary>
        public enum ContactsKeyFields
        {
            ExternalId,
            ContactId,
            Email
        }

 

        

    }

    /// <summary>
    /// The stores and message start null until assigned.
    /// </summary>
    public class DeliveryDocumentValidationResult
    {
        public Stores SourceStore;
        public Stores DestinationStore;
        public string ValidationMessage;
        /// <summary>
        /// A new result starts valid and stays so unless set false.
        /// </summary>
        public bool IsDocumentValid = true;
    }
}
