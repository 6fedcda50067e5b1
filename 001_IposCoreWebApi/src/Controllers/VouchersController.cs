/*
 * Gives read access to vouchers in two ways. The first is a change feed of contact-linked vouchers
 * that were activated, disabled or expired inside a time window. The second is a lookup by voucher
 * code. Each result passes through the VoucherDTO constructor, which works out one state from the
 * generator category, the discount fields and the dates. The enums at the end define these state
 * values and related codes.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DordeTor;
using DordeTor.Models;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class VouchersController : ControllerBase
    {
        UnitOfWork uow;
        public VouchersController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        /// <summary>
        /// updatedAfter must be supplied. When updatedBefore is omitted, the window runs up to the
        /// current time.
        /// </summary>
        [HttpGet]
        public IEnumerable<VoucherDTO> Get([Required] DateTime updatedAfter, DateTime? updatedBefore = null)
        {
            if (updatedBefore is null)
                updatedBefore = DateTime.Now;

            // Vouchers without a contact are never returned by this feed.
            var vouchers = uow.Query<Vouchers>().Where(x=> x.ContactId != null);

            // A voucher matches if any of three moments lies strictly inside the window. The
            // disable moment must also fall before tomorrow's midnight. The expiry moment counts
            // as the midnight after ExpireDate and must be before tomorrow, which means the expiry
            // day is already past.
            vouchers = vouchers.Where(x=> (x.ActivationTime > updatedAfter && x.ActivationTime < updatedBefore) ||
            (x.DisableTime > updatedAfter && x.DisableTime < updatedBefore && x.DisableTime < DateTime.Now.Date.AddDays(1))||
            (x.ExpireDate != null && x.ExpireDate.Value.Date.AddDays(1) > updatedAfter 
                                  && x.ExpireDate.Value.Date.AddDays(1) < updatedBefore 
                                  && x.ExpireDate.Value.Date.AddDays(1) < DateTime.Now.Date.AddDays(1)));

            // Newest activations come first. ToList builds the results before the unit of work
            // goes away.
            return vouchers.OrderByDescending(x => x.ActivationTime)
               .Select(i => new VoucherDTO(uow,i)).ToList();
        }

        [HttpGet("{voucherCode}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public ActionResult<VoucherDTO> Get(string voucherCode)
        {
            // The voucher code itself is the key. An unknown code returns 404.
            var model = uow.GetObjectByKey<Vouchers>(voucherCode);
            if (model == null)
            {
                return NotFound();
            }

            return Ok(new VoucherDTO(uow, model));
        }
    }

    public class VoucherDTO
    {
        public VoucherDTO()
        {

        }
        public VoucherDTO(UnitOfWork uow, Vouchers model)
        {
            this.VoucherCode = model.VoucherCode;
            // This requires every voucher to have a generator, otherwise it throws.
            this.VoucherGeneratorId = model.VoucherGeneratorId.VoucherGeneratorId;
            // A linked promotion's name takes precedence over the generator's name.
            this.VoucherGeneratorName = model.PromotionId != null ? model.PromotionId.Name : model.VoucherGeneratorId.Name;
            this.VoucherGeneratorCategoryCode = model.VoucherGeneratorId.CategoryCode;
            // A positive percentage wins over the fixed value. For example, 10 percent with a
            // value of 5 gives 10, and 0 percent with a value of 5 gives 5.
            this.DiscountValue = (model.DiscountPercentage > 0) ? model.DiscountPercentage : model.DiscountValue;
            this.ActivationTime = model.ActivationTime;
            this.ExpireDate = model.ExpireDate;
            // ConsumedTime is filled from DisableTime even when the state later comes out as
            // Disabled rather than Consumed.
            this.ConsumedTime = model.DisableTime;
            this.ContactId = model.ContactId;

            // A disabled voucher counts as Consumed when it is of category COD, has a percentage
            // discount, or has no discount at all. A non-COD voucher with only a fixed value falls
            // through to Disabled.
            if ((model.VoucherGeneratorId.CategoryCode == "COD" && model.DisableTime != null) ||
                (model.VoucherGeneratorId.CategoryCode != "COD" && model.DiscountPercentage > 0 && model.DisableTime != null) ||
                (model.VoucherGeneratorId.CategoryCode != "COD" && model.DiscountValue == 0 && model.DiscountPercentage == 0 && model.DisableTime != null))
            {
                this.State = VoucherStates.Consumed;
            }
            else
            {
                if (model.DisableTime != null)
                    this.State = VoucherStates.Disabled;
                else
                {
                    // The voucher stays valid through its whole expiry day, because today must be
                    // strictly later than that date. A null ExpireDate makes the comparison false,
                    // so such a voucher never expires.
                    if (DateTime.Now.Date > model.ExpireDate)
                    {
                        this.State = VoucherStates.Expired;
                    }
                    else
                    {
                        // A voucher that was never activated, or whose validity start is still
                        // ahead, is NotActive. A null ValidityStartDate makes the second test
                        // false, so an activated voucher without a start date is Active.
                        if ((model.ActivationTime == null) || (model.ActivationTime != null && DateTime.Now.Date < model.ValidityStartDate))
                            this.State = VoucherStates.NotActive;
                        else
                            this.State = VoucherStates.Active;
                    }
                }
            }
        }

        public string VoucherCode { get; set; }
        public int VoucherGeneratorId { get; set; }
        public string VoucherGeneratorName { get; set; }
        public string VoucherGeneratorCategoryCode { get; set; }
        public decimal DiscountValue { get; set; }
        public VoucherStates State { get; set; }
        public Guid? ContactId { get; set; }
        public DateTime? ActivationTime { get; set; }
        public DateTime? ConsumedTime { get; set; }
        public DateTime? ExpireDate { get; set; }
    }

    /// <summary>
    /// Explicit numbers keep each member's integer value fixed even if the members are reordered.
    /// </summary>
    public enum FidelityTransactionTypes
    {
        Sale = 0,
        Return = 1,
        PointsAdjustment = 2,
        PointsToVoucherRedemption = 3,
    }
    public enum DiscountStates
    {
        NotActive,
        Active,
        Consumed,
        Expired,
        Disabled,
        NotGenerated
    }
    /// <summary>
    /// The members take the implicit values 0 to 4 in the order declared, so inserting a member
    /// shifts the values of the ones after it.
    /// </summary>
    public enum VoucherStates
    {
        NotActive,
        Active,
        Consumed,
        Expired,
        Disabled
    }
}
