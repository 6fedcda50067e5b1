/*
 * Order endpoints that each build an IOManager from the HQR connection string, the literal "IPOS"
 * and the injected UnitOfWork, then delegate to it. They save an order, list orders or order
 * statuses within a time window for a store code, or list statuses for an external code. Only
 * saving catches exceptions; the read actions let them propagate.
 */
using DevExpress.Xpo;
using DordeTor;
using DordeTor.Models;
using IposCoreWebApi.Controllers;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace IposCoreWebApi.Controllers {
    [Route("api/[controller]")]
    [ApiController]
    public class OrdersController : ControllerBase {
        UnitOfWork uow;
        public OrdersController(UnitOfWork uow) => this.uow = uow;

        [Route("SaveOrder")]
        [HttpPost]
        public ActionResult<OrderDTO> Post(OrderDTO order) {
            // Any exception, including one thrown while constructing IOManager, becomes a 400
            // carrying only ex.Message.
            try {
                IOManager iOManager = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);
                return Ok(iOManager.SaveOrderInDb(order));
            }
            catch (Exception ex) {
                return BadRequest(ex.Message);
            }
        }


        /// <summary>
        /// Passes the time window and store code through unchanged; IOManager decides how the
        /// bounds and the store code are applied.
        /// </summary>
        [Route("GetOrder")]
        [HttpGet]
        public List<OrderDTO> Get(DateTime fromTime, DateTime toTime, string storeCode) {

            IOManager iOManager = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);
            return iOManager.GetOrders(fromTime, toTime, storeCode);
        }

        [Route("GetOrderStatusByTimeStamp")]
        [HttpGet]
        public List<OrderStatus> GetStatusByTimeStamp(DateTime fromTime, DateTime toTime, string storeCode) {

            IOManager iOManager = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);
            return iOManager.GetOrderStatuses(fromTime, toTime, storeCode);
        }

        [Route("GetOrderStatusByExternalCode")]
        [HttpGet]
        public List<OrderStatus> GetStatusByExternalCode(string externalCode) {

            IOManager iOManager = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);
            return iOManager.GetOrderStatusByExternalCode(externalCode);
        }

    }
}
