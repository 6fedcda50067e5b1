/*
 * Serves a GET that returns product DTOs for a date window. It reads them through an IOManager
 * built per request from the HQR connection string and the injected UnitOfWork.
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
    public class ProductsController : ControllerBase
    {
        private UnitOfWork uow;

        public ProductsController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpGet]
        public IEnumerable<ProductDTO> Get(DateTime fromData,DateTime toDate)
        {
            IOManager m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);

            // The window bounds are passed straight through in the order start, end.
            return m.GetProducts(fromData,toDate);
        }
    }
}
