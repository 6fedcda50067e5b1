/*
 * Serves a GET that returns purchase orders updated between two times. It reads them through an
 * IOManager built per request from the HQR connection string, "IPOS" and the injected UnitOfWork.
 */
using DordeTor;
using DordeTor.Models;
using Microsoft.AspNetCore.Mvc;
using DevExpress.Xpo;
using System;
using System.Collections.Generic;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class PurchaseOrdersController : ControllerBase
    {
        private UnitOfWork uow;

        public PurchaseOrdersController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpGet]
        public List<PurchaseOrder> Get(DateTime updatedAfter, DateTime updatedBefore)
        {
            IOManager m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);

            // Both bounds go through unchanged, with updatedAfter first and updatedBefore second.
            return m.GetPurchaseOrders(updatedAfter, updatedBefore);
        }
    }
}
