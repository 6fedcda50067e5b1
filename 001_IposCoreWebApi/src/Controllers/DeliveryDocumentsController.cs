/*
 * Takes one posted delivery document and stores it through an IOManager opened on the HQR
 * connection string. The action returns no content.
 */
using DordeTor.Models;
using Microsoft.AspNetCore.Mvc;
using IposCoreWebApi;
using DordeTor;
using DevExpress.Xpo;
using System.Collections.Generic;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DeliveryDocumentsController : ControllerBase
    {
        private UnitOfWork uow;

        public DeliveryDocumentsController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        // POST api/<controller>
        [HttpPost]
        public void Post(DeliveryDocument deliveryDocuments)
        {
            // Here the IOManager gets null in place of a unit of work. The single document is
            // wrapped in a list because SaveDeliveryDocumentsInDb takes a list.
            IOManager iom = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", null);
            List<DeliveryDocument> list = new List<DeliveryDocument>();
            list.Add(deliveryDocuments);
            iom.SaveDeliveryDocumentsInDb(list);
        }
    }
}
