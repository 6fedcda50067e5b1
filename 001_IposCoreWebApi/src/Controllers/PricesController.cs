/*
 * Serves a GET that returns price records for a store and time window. It reads them through an
 * IOManager built per request on the HQR connection string with a null unit of work.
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
    public class PricesController : Controller
    {
        private UnitOfWork uow;

        public PricesController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpGet]
        public IEnumerable<PriceOut> Get(DateTime beforeTime, DateTime afterTime, string storeCode)
        {
            IOManager m=new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", null);

            // The order changes from the action's parameters: storeCode goes first, then
            // beforeTime, then afterTime.
            return m.GetPrices(storeCode, beforeTime, afterTime);
        }
    }
}
