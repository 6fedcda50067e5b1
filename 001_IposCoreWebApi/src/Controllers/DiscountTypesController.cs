/*
 * Lists discount types for clients as one flat list, built from two sources: every voucher
 * generator, and recent promotion entries for store 1. Each entry is turned into the nested
 * DiscountTypeDTO, whose constructors set an id prefix and a category prefix that show which
 * source it came from.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DiscountTypesController : ControllerBase
    {
        private UnitOfWork uow;

        public DiscountTypesController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        // GET: api/<DiscountTypesController>
        [HttpGet]
        public IEnumerable<DiscountTypeDTO> Get()
        {
            // Every voucher generator is included, enabled or not; the DTO carries its IsEnabled
            // flag.
            List<DiscountTypeDTO> voucherGeneratorList = uow.Query<VoucherGenerators>()
                .Select(vg => new DiscountTypeDTO(uow, vg))
                .ToList();
            // Only promotion-store rows that meet all three tests are kept: the promotion has a
            // CardTypeId, the row is for store id 1, and its EndDate is later than today minus
            // three months. A promotion that ended up to three months ago is still listed, so the
            // IsEnabled flag is what marks it as over.
            List<DiscountTypeDTO> promotionList = uow.Query<PromotionStores>()
                .Where(ps => ps.PromotionId.CardTypeId != null && ps.StoreId.StoreId == 1 && ps.EndDate > DateTime.Now.Date.AddMonths(-3))
                .Select(prom => new DiscountTypeDTO(uow, prom))
                .ToList();
            // Voucher generators come before promotions in the result. Both lists are already
            // materialized, so the uow queries have finished by the time the result is enumerated.
            return voucherGeneratorList.Concat(promotionList);
        }

        public class DiscountTypeDTO
        {
            public DiscountTypeDTO()
            {

            }

            public DiscountTypeDTO(UnitOfWork uow, VoucherGenerators voucherGenerator)
            {
                // The "V" prefix keeps these ids apart from the "P" ids of promotions; for
                // example, generator 7 becomes "V7" while promotion 7 becomes "P7".
                DiscountTypeId = "V" + voucherGenerator.VoucherGeneratorId;
                Code = voucherGenerator.Code;
                Name = voucherGenerator.Name;
                CategoryCode = "VOUCHERGEN-" + voucherGenerator.CategoryCode;
                IsEnabled = voucherGenerator.IsEnabled;
            }

            public DiscountTypeDTO(UnitOfWork uow, PromotionStores promotionStore)
            {
                Promotions promotion = promotionStore.PromotionId;
                DiscountTypeId = "P" + promotion.PromotionId;
                Code = promotion.Code;
                Name = promotion.Name;
                CategoryCode = "PROMO-" + promotion.EffectCategory;
                // Enabled only when the row flag is set and today's date falls inside
                // StartDate..EndDate, with both ends inclusive.
                IsEnabled = promotionStore.IsEnabled && DateTime.Now.Date >= promotionStore.StartDate && DateTime.Now.Date <= promotionStore.EndDate;
            }

            public string DiscountTypeId { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public string CategoryCode { get; set; }
            public bool IsEnabled { get; set; }
        }
    }
}
