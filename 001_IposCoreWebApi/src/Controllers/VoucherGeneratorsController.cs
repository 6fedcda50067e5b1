/*
 * Serves voucher generator definitions read-only. The collection route maps every stored generator
 * to a DTO. The keyed route looks up one generator by its primary key and answers 404 when no row
 * exists. Both routes read through the injected unit of work and copy five scalar fields through
 * the DTO constructor.
 */
using DevExpress.Xpo;
using DordeTor;
using DordeTor.Models;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class VoucherGeneratorsController : ControllerBase
    {
        UnitOfWork uow;
        public VoucherGeneratorsController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpGet]
        public IEnumerable<VoucherGeneratorDTO> Get()
        {
            // ToList runs the query and builds every DTO before the method returns, while the
            // request's unit of work is still available.
            return uow.Query<VoucherGenerators>()
               .Select(i => new VoucherGeneratorDTO(uow,i)).ToList();
        }

        [HttpGet("{voucherGeneratorId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public ActionResult<VoucherGeneratorDTO> Get(int voucherGeneratorId)
        {
            // GetObjectByKey returns null when no generator has this key, which the check below
            // turns into a 404.
            var model = uow.GetObjectByKey<VoucherGenerators>(voucherGeneratorId);
            if (model == null)
            {
                return NotFound();
            }

            return Ok(new VoucherGeneratorDTO(uow, model));
        }
    }

    /// <summary>
    /// Carries only a generator's key, code, name, category and enabled flag, so a response holds
    /// no persisted relations.
    /// </summary>
    public class VoucherGeneratorDTO
    {
        public VoucherGeneratorDTO()
        {

        }
        public VoucherGeneratorDTO(UnitOfWork uow, VoucherGenerators model)
        {
            this.VoucherGeneratorId = model.VoucherGeneratorId;
            this.Code = model.Code;
            this.Name = model.Name;
            this.CategoryCode = model.CategoryCode;
            this.IsEnabled = model.IsEnabled;
        }

        public int VoucherGeneratorId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string CategoryCode { get; set; }
        public bool IsEnabled { get; set; }
    }
}
