/*
 * Builds DiscountDTO views of a client's discounts from one of two sources: a single voucher, or a
 * promotion applied to a contact. A voucher-based view takes its state, dates and code from the
 * voucher. A promotion-based view takes its dates from the caller, and its state from the
 * contact's voucher for that promotion when the promotion issues vouchers. The controller holds
 * only the injected unit of work.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;

namespace IposCoreWebApi.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DiscountsController : ControllerBase
    {
        private UnitOfWork uow;

        public DiscountsController(UnitOfWork uow)
        {
            this.uow = uow;
        }
    }

    public class DiscountDTO
    {
        public const int PROMO_BIRTHDAY_OFFSET_DAYS = 5;

        public DiscountDTO(UnitOfWork uow, Vouchers voucher)
        {
            DiscountTypeId = "V" + voucher.VoucherGeneratorId.VoucherGeneratorId;
            // A positive percentage wins over the fixed value. For example, percentage 10 and
            // value 5 give 10 and the name "Gen 10.00 %", while percentage 0 and value 5 give the
            // name "Gen 5.00 EUR".
            DiscountValue = voucher.DiscountPercentage > 0 ? voucher.DiscountPercentage : voucher.DiscountValue;
            DiscountTypeName = voucher.VoucherGeneratorId.Name + " " + DiscountValue.ToString("N2") + (voucher.DiscountPercentage > 0 ? " %" : " EUR");
            // The checks run in order and the first match wins. A disabled voucher counts as
            // Consumed if it is a COD voucher, a percentage voucher, or a voucher with zero value
            // and zero percentage; the only disabled vouchers that stay Disabled are non-COD
            // fixed-value ones. A null ExpireDate makes the Expired comparison false, so such a
            // voucher never expires here. A voucher that was never activated, or whose validity
            // has not yet started, is NotActive.
            if (voucher.VoucherGeneratorId.CategoryCode == "COD" && voucher.DisableTime != null
                || voucher.VoucherGeneratorId.CategoryCode != "COD" && voucher.DiscountPercentage > 0 && voucher.DisableTime != null
                || voucher.VoucherGeneratorId.CategoryCode != "COD" && voucher.DiscountValue == 0 && voucher.DiscountPercentage == 0 && voucher.DisableTime != null)
                State = DiscountStates.Consumed;
            else if (voucher.DisableTime != null)
                State = DiscountStates.Disabled;
            else if (DateTime.Now.Date > voucher.ExpireDate)
                State = DiscountStates.Expired;
            else if (voucher.ActivationTime == null || DateTime.Now.Date < voucher.ValidityStartDate)
                State = DiscountStates.NotActive;
            else
                State = DiscountStates.Active;
            // Without an activation time the start is now; without an expiry the end is one year
            // ahead.
            StartDate = voucher.ActivationTime ?? DateTime.Now;
            EndDate = voucher.ExpireDate ?? DateTime.Now.AddYears(1);
            VoucherCode = voucher.VoucherCode;
            VoucherActivatedTime = voucher.ActivationTime;
            VoucherConsumedTime = voucher.DisableTime;
            ContactId = voucher.ContactId;
        }

        public DiscountDTO(UnitOfWork uow, PromotionStores promotionStore, Contacts contact, DateTime startDate, DateTime endDate)
        {
            Promotions promotion = promotionStore.PromotionId;
            DiscountTypeId = "P" + promotion.PromotionId;
            DiscountTypeName = promotion.Name;
            // A null or non-positive EffectValueStep1 fails the > 0 test, so the value becomes 0.
            DiscountValue = promotion.EffectValueStep1 > 0 ? promotion.EffectValueStep1.Value : 0;
            this.StartDate = startDate;
            this.EndDate = endDate;
            // A promotion with no trigger voucher generator is always Active for the contact.
            // Otherwise the first voucher for this promotion and this contact decides the state,
            // and no voucher means NotGenerated. The contact must be non-null, because its id is
            // read below in every case.
            if (promotion.TriggerVoucherGeneratorId == null)
                State = DiscountStates.Active;
            else if (uow.Query<Vouchers>().FirstOrDefault(x => x.PromotionId.PromotionId == promotion.PromotionId && x.ContactId == contact.ContactId) is Vouchers voucher)
            {
                // Same state order as the voucher constructor: Consumed, then Disabled, Expired,
                // NotActive, and Active.
                if (voucher.VoucherGeneratorId.CategoryCode == "COD" && voucher.DisableTime != null
                     || voucher.VoucherGeneratorId.CategoryCode != "COD" && voucher.DiscountPercentage > 0 && voucher.DisableTime != null
                     || voucher.VoucherGeneratorId.CategoryCode != "COD" && voucher.DiscountValue == 0 && voucher.DiscountPercentage == 0 && voucher.DisableTime != null)
                    State = DiscountStates.Consumed;
                else if (voucher.DisableTime != null)
                    State = DiscountStates.Disabled;
                else if (DateTime.Now.Date > voucher.ExpireDate)
                    State = DiscountStates.Expired;
                else if (voucher.ActivationTime == null || DateTime.Now.Date < voucher.ValidityStartDate)
                    State = DiscountStates.NotActive;
                else
                    State = DiscountStates.Active;
                // The voucher fields are set only when a voucher was found; otherwise VoucherCode
                // and both times stay null.
                VoucherCode = voucher.VoucherCode;
                VoucherActivatedTime = voucher.ActivationTime;
                VoucherConsumedTime = voucher.DisableTime;
            }
            else
                State = DiscountStates.NotGenerated;
            ContactId = contact.ContactId;
        }

        public string DiscountTypeId { get; set; }
        public string DiscountTypeName { get; set; }
        public decimal DiscountValue { get; set; }
        public DiscountStates State { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string VoucherCode { get; set; }
        public DateTime? VoucherActivatedTime { get; set; }
        public DateTime? VoucherConsumedTime { get; set; }
        public Guid? ContactId { get; set; }
    }
}
