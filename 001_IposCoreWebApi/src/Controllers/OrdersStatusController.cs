/*
 * Serves order statuses through two GET routes, one by a time window and store code and one by an
 * external code. Each request builds its own IOManager on the HQR connection string with "IPOS"
 * and a null unit of work, and returns the list that IOManager produces.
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
    public class OrdersStatusController : Controller
    {
        public OrdersStatusController(UnitOfWork uow)
        {
        }

        /// <summary>
        /// The query-string values are forwarded in the order fromTime, toTime, storeCode.
        /// </summary>
        [Route("GetByTimeStamp")]
        [HttpGet]
        public List<OrderStatus> Get(DateTime fromTime, DateTime toTime, string storeCode)
        {
            IOManager m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", null);

            //Run rerieval logic
            return m.GetOrderStatuses(fromTime, toTime, storeCode);
        }

        [Route("GetByExternalCode")]
        [HttpGet]
        public List<OrderStatus> GetStatusByExternalCode(string externalCode)
        {
            IOManager m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", null);

            //Run rerieval logic
            return m.GetOrderStatusByExternalCode(externalCode);
        }
    }
}
