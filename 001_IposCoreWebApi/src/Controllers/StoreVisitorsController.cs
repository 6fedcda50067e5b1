/*
 * Exposes an anonymous POST endpoint that takes a list of store visitor time slots from the
 * request body and passes them to an IOManager built on the HQR connection string, which updates
 * the visitor data.
 */
using System.Collections.Generic;
using DordeTor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DevExpress.Xpo;
using DordeTor.Models;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [AllowAnonymous]
    public class StoreVisitorsController : ControllerBase
    {
        public StoreVisitorsController(UnitOfWork uow)
        {

        }
      
       
        /// <summary>
        /// The template contains a space and is appended to the controller route, so clients call
        /// api/StoreVisitors/Save%20StoreVisitors.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("Save StoreVisitors")]
        [HttpPost]
        public void Post([FromBody] List<StoreVisitorTimeSlot> slots)
        {
            // The manager is built with no unit of work; the injected one is never passed in.
            var m = new IOManager(ConfigurationHelper.HQRConnectionString, "IPOS", null);
            m.UpdateIposStoreVisitors(slots);
        }
    }
}
