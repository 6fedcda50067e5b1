/*
 * Receives anonymous posts carrying a customer id and imports that customer through
 * ShopifyIOManager. Each import holds a class-wide lock so imports run one at a time.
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
    public class ShopifyContactsController : ControllerBase
    {
        /// <summary>
        /// Being static, this lock is shared by every instance of this controller, so concurrent
        /// customer posts wait for each other.
        /// </summary>
        private static object importLock = new object();
        private UnitOfWork uow;

        public ShopifyContactsController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpPost]
        public void Post(ShopifyCustomerDto shopifyCustomer)
        {
            if (shopifyCustomer == null)
                throw new Exception("Did not receive a valid Customer object");

            lock (importLock)
            {
                ShopifyIOManager m = new ShopifyIOManager(uow, ConfigurationHelper.HQRConnectionString);
                // Wait blocks the request thread while it holds the lock; if the import fails,
                // Wait raises an AggregateException, which propagates out of Post.
                m.ImportCustomer(shopifyCustomer.id).Wait();
            }
        }

        /// <summary>
        /// Request body shape: only the numeric customer id is bound.
        /// </summary>
        public class ShopifyCustomerDto
        {
            public long id { get; set; }
        }
    }
}
