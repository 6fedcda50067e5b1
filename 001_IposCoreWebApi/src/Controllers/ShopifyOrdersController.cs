/*
 * Receives anonymous posts carrying an order id and imports that order through ShopifyIOManager. A
 * lock shared by all instances of this controller makes imports run one at a time.
 */
using DordeTor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DevExpress.Xpo;
using System;

namespace IposCoreWebApi.Controllers
{
    [AllowAnonymous]
    [Route("api/[controller]")]
    [ApiController]
    public class ShopifyOrdersController : ControllerBase
    {
        /// <summary>
        /// Being static, this lock is shared only by this controller's instances; customer imports
        /// use their own lock and can run alongside order imports.
        /// </summary>
        private static object importLock = new object();
        private UnitOfWork uow;

        public ShopifyOrdersController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpPost]
        public void Post(ShopifyOrder shopifyOrder)
        {
            if (shopifyOrder == null)
                throw new Exception("Did not receive a valid order object");

            lock (importLock)
            {
                ShopifyIOManager m = new ShopifyIOManager(uow, ConfigurationHelper.HQRConnectionString);
                // Wait blocks inside the lock until the import ends, and a failure propagates as
                // an AggregateException.
                m.ImportOrder(shopifyOrder.id).Wait();
            }
        }
    }

    public class ShopifyOrder
    {
        public long id { get; set; }
    }
}
