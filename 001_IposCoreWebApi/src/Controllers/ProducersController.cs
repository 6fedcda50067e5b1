/*
 * Serves a GET that lists every producer, read through an IOManager built per request from the HQR
 * connection string, "IPOS" and the injected UnitOfWork.
 */
using DordeTor;
using DordeTor.Models;
using Microsoft.AspNetCore.Mvc;
using DevExpress.Xpo;
using System.Collections.Generic;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ProducersController : ControllerBase
    {
        private UnitOfWork uow;

        public ProducersController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpGet]
        public List<Producer> Get()
        {
            // The action takes no parameters, so the whole producer list is returned.
            IOManager m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);

            return m.GetProducersFromDb();
        }
    }
}
