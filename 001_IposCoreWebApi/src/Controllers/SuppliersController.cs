/*
 * Serves GET api/Suppliers by building an IOManager on the HQR connection string and the request's
 * injected unit of work, then returning the supplier list it reads from the database.
 */
using System.Collections.Generic;
using DordeTor;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DevExpress.Xpo;
using DordeTor.Models;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SuppliersController : Controller
    {
        UnitOfWork uow;
        public SuppliersController(UnitOfWork uow)
        {
            this.uow = uow;
        }
        [HttpGet]
        public IEnumerable<Supplier> Get()
        {
            var m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", this.uow);
            return m.GetSuppliersFromDB();
        }
    }
}
