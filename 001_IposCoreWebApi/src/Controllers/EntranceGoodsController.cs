/*
 * Receives a list of incoming goods from a supplier and passes it to
 * IOManager.CreateEntranceGoodsFromSupplier. The IOManager is opened on the HQR connection string
 * with the controller's injected unit of work.
 */
using DordeTor.Models;
using EntranceGoods = DordeTor.Models.EntranceGoods;
using Microsoft.AspNetCore.Mvc;
using IposCoreWebApi;
using DordeTor;
using IposCoreXPO.HQR;
using System.Collections.Generic;
using DevExpress.Xpo;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class EntranceGoodsController : Controller
    {
        private UnitOfWork uow;

        public EntranceGoodsController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        // POST api/<controller>
        [HttpPost]
        public void Post([FromBody] List<EntranceGoods> entranceGoods)
        {
            // The request's UnitOfWork is handed to IOManager, so the import runs on the same unit
            // of work the controller received.
            IOManager iom = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);
			iom.CreateEntranceGoodsFromSupplier(entranceGoods);
        }

    }
}
