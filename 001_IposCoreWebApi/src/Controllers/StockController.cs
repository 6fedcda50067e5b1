/*
 * Serves stock records through two GET routes, one by barcode and store code and one by a
 * modification-time window and store code. Each request builds an IOManager from the HQR
 * connection string, "IPOS" and the injected UnitOfWork, and returns its list.
 */
using DordeTor;
using DordeTor.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using DevExpress.Xpo;
using Microsoft.AspNetCore.Authorization;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class StockController : ControllerBase
    {
        private UnitOfWork uow;

        public StockController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [Route("GetByBarcode")]
        [HttpGet]
        public List<Stock> Get(string barcode, string storeCode)
        {
            IOManager m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);

            // The barcode comes first and the store code second, matching the action's parameter
            // order.
            return m.GetStockbyBarcode(barcode, storeCode);
        }

        [Route("GetByTimeStamp")]
        [HttpGet]
        public List<Stock> GetStockByModifyTime(string storeCode, DateTime fromDate, DateTime toDate)
        {
            IOManager m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);

            // The order changes from the action's: fromDate and toDate come first, and storeCode
            // moves last.
            return m.GetStockByModifyTime(fromDate, toDate, storeCode);
        }
    }
}
