/*
 * Serves a GET that returns product containers for the window between afterTime and beforeTime.
 * The list is read through an IOManager built per request from the HQR connection string, "IPOS"
 * and the injected UnitOfWork.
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
    public class PickingListsController : ControllerBase
    {
        private UnitOfWork uow;

        public PickingListsController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpGet]
        public List<ProductContainer> Get(DateTime afterTime, DateTime beforeTime)
        {
            // The request's injected unit of work is handed to IOManager along with the connection
            // string.
            IOManager m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", uow);
            return m.GetPickingListsFromDB(afterTime, beforeTime);
        }
    }
}
