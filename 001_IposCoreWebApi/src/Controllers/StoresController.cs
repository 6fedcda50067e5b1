/*
 * Exposes stores as StoreDTO objects through a GET for all stores and a GET by id. Both read the
 * HQR Stores entity through the injected UnitOfWork and pass that unit of work into each DTO they
 * build.
 */
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Mvc;
using DevExpress.Xpo;
using System.Collections.Generic;
using System.Linq;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController ]
    public class StoresController : ControllerBase
    {
        private UnitOfWork uow;
        public StoresController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpGet]
        public IEnumerable<StoreDTO> Get()
        {
            // ToList builds every DTO before the response is written, so all stores are loaded in
            // one call.
            return  uow.Query<IposCoreXPO.HQR.Stores>().Select(i => new StoreDTO(uow,i)).ToList();
        }


        [HttpGet("{storeId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public ActionResult<StoreDTO> Get(int storeId)
        {   
            // Looks the store up by primary key; an unknown id gives a 404 response instead of a
            // null body.
            var store = uow.GetObjectByKey<IposCoreXPO.HQR.Stores>(storeId);
            if (store == null)
            {
                return NotFound();
            }
            else
            {
                return Ok(new StoreDTO(uow,store));
            }
        }
    }
}
