using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using IposCoreXPO;
using IposCoreXPO.HQR;
using Microsoft.AspNetCore.Mvc;

namespace IposCoreWebApi.Controllers
{
    /// <summary>
    /// This controller handles contact CRUD, with email kept unique and IsLegalPerson kept
    /// immutable, plus the discounts and vouchers tied to a contact's fidelity card.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ContactsController : ControllerBase
    {
        private UnitOfWork uow;

        public ContactsController(UnitOfWork uow)
        {
            this.uow = uow;
        }

        [HttpGet]
        public IEnumerable<ContactDTO> Get(DateTime? updatedAfter = null, DateTime? updatedBefore = null)
        {
            IQueryable<Contacts> query = uow.Query<Contacts>();
            if(updatedAfter != null)
            {
                // A null bound adds no filter. Both bounds are strict, so a LastUpdateTime equal
                // to a bound is excluded.
                query = query.Where(c => c.LastUpdateTime > updatedAfter); // si c'est un null on verra pas dans la requete.
            }
            if(updatedBefore != null)
            {
                query = query.Where(c => c.LastUpdateTime < updatedBefore); // si c'est un null on verra pas dans la requete.
            }
            // Newest contacts come first.
            return query
                .OrderByDescending(x => x.CreateTime)  
                .Select(i => new ContactDTO(i)).ToList();
        }

        [Route("GetByEmail")]
        [HttpGet]
        public ActionResult<IEnumerable<ContactDTO>> GetByEmail(string email)
        {
            var r = uow.Query<Contacts>().Where(x => x.Email == email).Select(i => new ContactDTO(i));
            // Count() and ToList() each run the query, so the database is queried twice.
            if(r.Count() == 0)
            {
                return NotFound(new ErrorResult("ERR_NOTFOUND_EMAIL", $"The email {email} was not found"));
            }
            return Ok(r.ToList());
        }

        /// <summary>
        /// Get destination contact by ID.
        /// </summary>
        /// <param name="contactId">Selected destination contact ID.</param>
        /// <returns>Returns the selected destination contact.</returns>
        [HttpGet("{contactId}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public ActionResult<ContactDTO> Get(Guid contactId)
        {
            Contacts result = uow.GetObjectByKey<Contacts>(contactId);
            if (result == null)
            {
                return NotFound();
            }
            return Ok(new ContactDTO(result));
        }

        /// <summary>
        /// Create a destination contactModel object with passed JSON object.
        /// </summary>
        /// <param name="contactsDTO">Set the destination contactModel object in JSON format.</param>
        /// <returns>Returns an object that has been created.</returns>
        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public ActionResult<ContactDTO> Post([FromBody] ContactDTO contactsDTO)
        {
            // Validation runs first, then the email format check, then the uniqueness check,
            // before anything is created.
            if (!ModelState.IsValid)
            {
                return BadRequest(new ErrorResult("ERR_INVALID_MODEL", $"The contactDTO parameter is invalid"));
            }
            if (!IsValidEmail(contactsDTO.Email))
			{
                return BadRequest(new ErrorResult("ERR_INVALID_VALUE", $"Invalid email address"));
            }
            // Email is kept unique across contacts. A match returns 400 with the existing
            // ContactId.
            var existing = uow.Query<Contacts>().FirstOrDefault(x => x.Email == contactsDTO.Email);
            if (existing != null)
            {
                return BadRequest(new ErrorResult("ERR_EMAIL_ALREADY_EXISTS", $"A contact already exist with the specified email address. Email={contactsDTO.Email} ContactId={existing.ContactId}"));
            }
            Contacts contact = contactsDTO.CreateModel(uow);
            uow.CommitChanges();  // confirmes la creation d'un contact
            return Ok(new ContactDTO(contact));
        }


        /// <summary>
        /// Create or update a destination contactModel object, matched by email, with passed JSON object.
        /// </summary>
        /// <param name="contactDTO">Set the destination contactModel object in JSON format.</param>
        /// <returns>Returns an object that has been created or updated.</returns>
        [Route("UpsertByEmail")]
        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public ActionResult<ContactDTO> UpsertByEmail([FromBody] ContactDTO contactDTO)
        {
            if (!ModelState.IsValid)
            {
				return BadRequest(new ErrorResult("ERR_INVALID_MODEL", "The contactDTO parameter is invalid"));
            }
            if(!IsValidEmail(contactDTO.Email))
			{
                return BadRequest(new ErrorResult("ERR_INVALID_VALUE", $"Invalid email address"));
            }

            var existing = uow.Query<Contacts>().FirstOrDefault(x => x.Email == contactDTO.Email);
            if(existing != null)
            {
                // IsLegalPerson is fixed once a contact exists. Upsert refuses to flip it rather
                // than creating a second contact.
                if(existing.IsLegalPerson != contactDTO.IsLegalPerson)
                {
                    return BadRequest(new ErrorResult("ERR_ISLEGALPERSON_CHANGE_NOT_ALLOWED", $"Cannot update existing contact with email={existing.Email}, IsLegalPerson value cannot be changed. (Existing value={existing.IsLegalPerson} New value={contactDTO.IsLegalPerson})"));
                }
                var updatedObject = contactDTO.UpdateModel(uow, existing);
                uow.CommitChanges();  // confirmes la modif d'un contact
                return Ok(new ContactDTO(updatedObject));
			} else
			{
                var newObject = contactDTO.CreateModel(uow);
                uow.CommitChanges();  // confirmes la creation d'un contact
                return Ok(new ContactDTO(newObject));
            }
        }

        /// <summary>
        /// Validates if email string has correct email format (name@domain.xx)
        /// </summary>
        /// <param name="email">Email string to validate</param>
        /// <returns>Returns true if email has correct format</returns>
        private bool IsValidEmail(string email)
        {
            // The trimmed form is used only for the checks below; MailAddress still parses the
            // untrimmed input, and the final comparison against the trimmed string decides the
            // result.
            var trimmedEmail = email.Trim();

            // A trailing dot is rejected up front because MailAddress can accept it as part of the
            // host.
            if (trimmedEmail.EndsWith("."))
            {
                return false;
            }
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == trimmedEmail;
            }
            catch
            {
                // Any parse failure counts as an invalid address.
                return false;
            }
        }

        /// <summary>
        /// Update the destination contactModel object with the selected ID and passed JSON object.
        /// </summary>
        /// <param name="contactId">Selected contactModel model ID.</param>
        /// <param name="contactsDTO">Set the destination contactModel model object in JSON format.</param>
        /// <returns>Returns the object that has been changed.</returns>
		[HttpPut("{contactId}")]
        public ActionResult<ContactDTO> Put(Guid contactId, [FromBody] ContactDTO contactsDTO)
        {
            if (!ModelState.IsValid)
            {
				return BadRequest(new ErrorResult("ERR_INVALID_MODEL", "The contactDTO parameter is invalid"));
            }
            // An unknown id returns 404 before the email is validated.
            Contacts contact = uow.GetObjectByKey<Contacts>(contactId);
            if (contact == null)
            {
                return NotFound(new ErrorResult("ERR_NOTFOUND_CONTACT", $"The Contact with ContactId '{contactId}' does not exist "));
            }

            // Check valid email
            if (!IsValidEmail(contactsDTO.Email))
			{
				return BadRequest(new ErrorResult("ERR_INVALID_VALUE", $"Invalid email address"));
			}

            // Check email already exists for another contact
            var existing = uow.Query<Contacts>().FirstOrDefault(x => x.Email == contactsDTO.Email && x.ContactId != contactId);
            if (existing != null)
            {
                return BadRequest(new ErrorResult("ERR_EMAIL_ALREADY_EXISTS", $"A contact already exist with the specified email address. Email={contactsDTO.Email} ContactId={existing.ContactId}"));
            }

            // This is the same immutability rule as UpsertByEmail.
            if(contact.IsLegalPerson != contactsDTO.IsLegalPerson)
            {
                return BadRequest(new ErrorResult("ERR_ISLEGALPERSON_CHANGE_NOT_ALLOWED", $"Cannot update the existing contact, IsLegalPerson value cannot be changed. (Existing value={contact.IsLegalPerson} New value={contactsDTO.IsLegalPerson})"));
            }
            contactsDTO.UpdateModel(uow, contact);
            uow.CommitChanges();  // confirmes les modif
            return Ok(new ContactDTO(contact));
        }

        /// <summary>
        /// Retrieves vouchers of specific contact
        /// </summary>
        /// <param name="contactId">Contact Id</param>
        /// <returns>List of contact vouchers</returns>
        [HttpGet("{contactId}/Vouchers")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404, Type = typeof(ErrorResult))]
        public ActionResult<IEnumerable<VoucherDTO>> Vouchers(Guid contactId)
		{
            Contacts contact = uow.GetObjectByKey<Contacts>(contactId);
            if (contact == null)
            {
                return NotFound(new ErrorResult("ERR_NOTFOUND", $"The contact {contactId} was not found"));
			}

            // All vouchers are returned, whatever their activation or expiry.
            return Ok(uow.Query<Vouchers>()
                .Where(v => v.ContactId == contactId )
                .Select(i => new VoucherDTO(uow, i))
				.ToList());
        }


        /// <summary>
        /// Retrieves discounts and promotions for specific contact
        /// </summary>
        /// <param name="contactId">Contact Id</param>
        /// <returns>List of Discounts/Promotions</returns>
        [HttpGet("{contactId}/Discounts")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404, Type = typeof(ErrorResult))]
        public ActionResult<IEnumerable<DiscountDTO>> GetDiscounts(Guid contactId)
        {
            Contacts contact = uow.GetObjectByKey<Contacts>(contactId);
            if (contact == null)
            {
                return NotFound(new ErrorResult("ERR_NOTFOUND", $"The contact {contactId} was not found"));
            }

            // Only the contact's first fidelity card is considered. Its type selects the
            // promotions.
            FidelityCards fidelityCard = contact.FidelityCardsCollection.FirstOrDefault();

            // This is computed before the null check, so the null-conditional keeps it null rather
            // than throwing.
            int? fidelityCardTypeId = fidelityCard?.FidelityCardTypeId.FidelityCardTypeId;  // il faut les promotions pour le type de card du contact
            if (fidelityCard == null)
            {
                return NotFound(new ErrorResult("ERR_NOFIDELITYCARD", $"The contact {contactId} does not have a fidelity card."));
            }

            // voucher spoecifiques générés
            List<DiscountDTO> specificVouchers = uow.Query<Vouchers>()
                .Where(v => v.ContactId == contactId && v.ActivationTime != null && v.PromotionId == null && v.ExpireDate > DateTime.Now.AddMonths(-3) )  // Limit is 3 months (more would generate a massive amount of records in most cases))
                .Select(v => new DiscountDTO(uow, v))
                .ToList();

            // promos tydu fidelity (pas de vouchers)
            List<DiscountDTO> fidelityPromoDiscounts = new List<DiscountDTO>();

            // A promotion counts only when it is enabled for store 1, today falls within its dates
            // inclusive, it matches the card type, and it either has no cluster or the contact is
            // an enabled member of it.
            var filteredPromotions = uow.Query<PromotionStores>()
                .Where(ps =>
                    ps.IsEnabled &&
                    DateTime.Now.Date >= ps.StartDate
                    &&
                    DateTime.Now.Date <= ps.EndDate
                    &&
                    ps.PromotionId.CardTypeId == fidelityCardTypeId // seulement les promotion destinée au type de cards du contact
                    &&
                    (ps.PromotionId.ContactClusterId == null || ps.PromotionId.ContactClusterId.ContactClusterDetailsCollection.Any(x => x.ContactId == contact && x.IsEnabled)) // le contact est-il dans le groupe promo ?
                    &&
                    ps.StoreId.StoreId == 1
                );
            foreach (var discountPromo in filteredPromotions)
            {
                // A promotion whose period cannot be computed is left out of the list, so one bad
                // promotion does not fail the whole response.
                try
                {
                    var voucherValidityPeriod = GetVoucherValidityPeriodFromPromo(discountPromo, fidelityCard);
                    fidelityPromoDiscounts.Add(new DiscountDTO(uow, discountPromo, contact, voucherValidityPeriod.StartDate, voucherValidityPeriod.EndDate));
                }
                catch {
                }
            }
            // Specific vouchers come first, then fidelity promotions.
            return Ok(specificVouchers.Concat(fidelityPromoDiscounts));
        }

        /// <summary>
        /// Voucher (or promotion) validity period for a contact
        /// </summary>    
		private class DatePeriod
		{
			public DateTime StartDate { get; set; }
			public DateTime EndDate { get; set; }
		}
        private DatePeriod GetVoucherValidityPeriodFromPromo(PromotionStores promotionStore, FidelityCards fidelityCard)
        {
            DatePeriod result = new();
            var contact = fidelityCard.ContactId;
            var promotion = promotionStore.PromotionId;
            // An existing voucher for this promotion and contact always takes precedence over the
            // computed REGISTER, BIRTHDAY or store periods.
            var existingVoucher = uow.Query<Vouchers>().FirstOrDefault(x => x.PromotionId.PromotionId == promotion.PromotionId && x.ContactId == contact.ContactId);
            if (existingVoucher != null)
            {
                // A voucher without activation or expiry falls back to today and to one year from
                // now.
                result.StartDate = existingVoucher.ActivationTime ?? DateTime.Now.Date;
                result.EndDate = existingVoucher.ExpireDate ?? DateTime.Now.AddYears(1);
            }
            else if (promotion.Code == "REGISTER")
            {
                // si promo 'Code'='Register', on va le calculer dynamiquement comme une date valide de X jours apres l'inscription, on utilise les colonnes ActivationTime et Promotion.TriggerVoucherGenerator.ValidityDays            
                if (promotion.TriggerVoucherGeneratorId == null)
                {
                    throw new Exception("The Register promo requires a TriggerVoucherGeneratorId on the Promotion");
                }
                // The window runs from the card's activation day. For example, ValidityDays 30
                // with activation on day D gives D through D+30, both whole days.
                result.StartDate = fidelityCard.ActivationTime.Date;   // on valide toute la journee.
                result.EndDate = fidelityCard.ActivationTime.Date.AddDays(Convert.ToDouble(promotion.TriggerVoucherGeneratorId.ValidityDays)).Date;  // on valide jusqu'au fin de la journee.
                if (result.EndDate < DateTime.Now.Date)
                {
                    // Throwing here, and in the other branches, means "not applicable".
                    // GetDiscounts skips the promotion, and GenerateDiscount turns it into a 400.
                    throw new Exception($"The Register promo has expired for the current contact. The fidelity registration time is {result.EndDate}");
                }
            }
            else if (promotion.Code == "BIRTHDAY")
            {
                // si promo 'Code'='Birthday', on va le calculer dynamiquement comme une date valide du 5 jours (en valeur positive ou negative) avec le contact.BirthDate
                if (contact.BirthDate == null || contact.IsLegalPerson == true)
                {
                    throw new Exception($"The Birthday promo requires a Contact with LegalPerson=false with a birthdate not null");
                }

                // CONTACT BIRTHDAY
                var currentBirthday = GetCurrentBirthdayWithTolerance(contact.BirthDate.Value, DiscountDTO.PROMO_BIRTHDAY_OFFSET_DAYS);
                if (currentBirthday == null)
                {
                    throw new Exception($"Now it's not the contact's birthday!");
                }
                // The window is the birthday plus or minus PROMO_BIRTHDAY_OFFSET_DAYS, the same
                // offset used to detect it.
                result.StartDate = currentBirthday.Value.AddDays(-DiscountDTO.PROMO_BIRTHDAY_OFFSET_DAYS);
                result.EndDate = currentBirthday.Value.AddDays(DiscountDTO.PROMO_BIRTHDAY_OFFSET_DAYS);
            }
            else
            {
                // Any other promotion code uses the store-level dates unchanged.
                result.StartDate = promotionStore.StartDate;
                result.EndDate = promotionStore.EndDate;
            }
            return result;
        }

        /// <summary>
        /// Permet de savoir si la tolérance (5 jours par défaut) permet d'en faire une opération dû à l'anniversaire
        /// </summary>
        /// <param name="contactBirthDate">Date de l'anniversaire du contact</param>
        /// <param name="toleranceDays">Période (en jour) de tolérance par rapport à la date d'aujourd'hui</param>
        /// <returns>Date de l'anniversaire avec la tolerance (en date negative est positive)</returns>
        private DateTime? GetCurrentBirthdayWithTolerance(DateTime contactBirthDate, int toleranceDays)
        {
            var today = DateTime.Now.Date; // Ne pas tenir compte de l'heure

            // Vérifier toutes les occurrences possibles pour des années proches de toute année actuelle (3 ans)
            for (int year = today.Year - 1; year <= today.Year + 1; year++)
            {
                // Gérer les anniversaires du 29 février dans les années non bissextiles
                DateTime currentBirthday;
                if (contactBirthDate.Month == 2 && contactBirthDate.Day == 29 && !DateTime.IsLeapYear(year))
                {
                    // In non-leap years, Feb 29 birthdays are treated as Mar 1.
                    currentBirthday = new DateTime(year, 3, 1);
                }
                else
                {
                    currentBirthday = new DateTime(year, contactBirthDate.Month, contactBirthDate.Day);
                }

                // Vérifier si aujourd'hui est dans la tolérance de cet anniversaire
                if (today >= currentBirthday.AddDays(-toleranceDays) && today <= currentBirthday.AddDays(toleranceDays))
                {
                    // The first matching year in ascending order wins. The result is always the
                    // birthday itself, not today.
                    return currentBirthday;
                }
            }
            return null; // Aucun anniversaire approprie en tolerance autour d'aujourd'hui
        }


        /// <summary>
        /// Create a voucher or automatically redeem a specific Promotion
        /// </summary>
        /// <param name="contactId">Identifier of contact to which the voucher is related to</param>
        /// <param name="discountTypeId">P+{PromotionId} identifier of discount type. For example to redeem PromotionId=5001 you should pass 'P5001'. </param>
        /// <returns>Details of created voucher</returns>
        [HttpPost("{contactId}/Discounts/Generate")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404, Type = typeof(ErrorResult))]
        [ProducesResponseType(400, Type = typeof(ErrorResult))]
        public ActionResult<DiscountDTO> GenerateDiscount(Guid contactId, string discountTypeId)
        {
            Contacts contact = uow.GetObjectByKey<Contacts>(contactId);
            if (contact == null)
            {
                return NotFound(new ErrorResult("ERR_NOTFOUND", $"The contact {contactId} was not found"));
            }

            // Store 1 is fixed, matching the store filter used in GetDiscounts.
            int storeId = 1;
            Stores store = uow.GetObjectByKey<Stores>(storeId);
            if (store == null)
            {
                return NotFound(new ErrorResult("ERR_NOTFOUND", $"StoreId is invalid"));
            }

            int promotionId = 0;
            // "P5001" gives promotionId 5001. "P" alone, "X5001" and "Pabc" are rejected.
            if (!discountTypeId.StartsWith("P") ||
                discountTypeId.Length <= 1 ||
                !int.TryParse(discountTypeId.Substring(1), out promotionId))
            {
                return BadRequest(new ErrorResult("ERR_INVALIDVALUE", $"The discountTypeId must start with the character 'P' (a promotion) and be followed by a number (example P12345)"));

            }
            Promotions promotion = uow.GetObjectByKey<Promotions>(promotionId);
            if (promotion == null)
            {
                return BadRequest(new ErrorResult("ERR_NOTFOUND", $"The discountTypeId does not exist. There is no promotion in IPOS with id {promotionId}"));
            }

            // The voucher's CreateUserId is the user named "Admin", so that user must exist.
            var adminUser = uow.Query<SecuritySystemUser>().FirstOrDefault(x => x.UserName == "Admin");
            if (adminUser == null)
            {
                return BadRequest(new ErrorResult("ERR_CONFIG_USERADMIN", $"Configuration Error. The IPOS system administrator should define a username 'Admin' in Ipos the Users list (db table SecuritySystemUser)"));
            }

            if (promotion.TriggerVoucherGeneratorId == null)
            {
                return BadRequest(new ErrorResult("ERR_CONFIG_PROMOTION", $"Promotion.TriggerVoucherGenerator is null for the promotion id {promotionId}"));
            }

            // Validation pour le storeId (magasin = 1)
            var storePromotion = promotion.PromotionStoresCollection.FirstOrDefault(x => x.StoreId == store);   // La promotion doit etre dispo pour le magasin en question (1).
            if (storePromotion == null)
            {
                return BadRequest(new ErrorResult("ERR_CONFIG_PROMOTION_STOREID_NOT_FOUND", $"Configuration Error. The Promotion is not enabled for storeId {storeId}"));
            }

            // Validation pour etre sur de ne pas avoir de voucher déjà géneré pour ce contact et cette promotion
            if (promotion.VouchersCollection.Any(x => x.PromotionId == promotion && x.ContactId == contact.ContactId))
            {
                return BadRequest(new ErrorResult("ERR_VOUCHER_ALREADY_GENERATED", $"A voucher is already generated for the contact {contactId} and promotion {promotionId}"));
            }

            FidelityCards fidelityCard = contact.FidelityCardsCollection.FirstOrDefault();
            if (fidelityCard == null)
            {
                return NotFound(new ErrorResult("ERR_NOFIDELITYCARD", $"The contact {contactId} does not have a fidelity card."));
            }

            DatePeriod voucherDatePeriod; // validite du bon a creer

            try
            {
                // La promotion doit etre active aujourd'hui, pour le type de card du contact et son groupe (comme dans GetDiscounts)
                if (!storePromotion.IsEnabled || DateTime.Now.Date < storePromotion.StartDate || DateTime.Now.Date > storePromotion.EndDate
                    || promotion.CardTypeId != fidelityCard.FidelityCardTypeId.FidelityCardTypeId
                    || promotion.ContactClusterId != null && !promotion.ContactClusterId.ContactClusterDetailsCollection.Any(x => x.ContactId == contact && x.IsEnabled))
                {
                    throw new Exception("The promotion is not active for the contact's card");
                }
                voucherDatePeriod = GetVoucherValidityPeriodFromPromo(storePromotion, fidelityCard);
            }
            catch (Exception)
            {
                return BadRequest(new ErrorResult("ERR_PROMO_VALIDITY", $"The promotion {promotionId} cannot be applied for the contact {contactId}, check the validity constraints."));
            }

            // Creation du bon
            VoucherGenerators voucherGenerator = promotion.TriggerVoucherGeneratorId;


			// Creation du bon manuellement (pas en appellant le Voucher Genarator de IPOS qui essaie de creation tous les bons de la promotion)
			DevExpress.Xpo.IDataLayer dataLayer = ProgressivesHelper.CreateSimpleDataLayer(out System.IDisposable[] disposableObjects, ConfigurationHelper.HQRConnectionString);
			// The barcode is generated under insertUow's explicit transaction, while the voucher
			// itself is saved through the request's uow.
			using (UnitOfWork insertUow = new UnitOfWork(dataLayer))
			{
				try
				{
					insertUow.ExplicitBeginTransaction();
					// Every voucher created here has VoucherNumber 1 and CashRegister 0.
					// Uniqueness relies on the barcode.
					var voucherNumber = 1;
					byte cashRegister = 0;
					var prefix = voucherGenerator.Prefix ?? "04";
					// The prefix comes from the voucher generator, with a fixed default when it is
					// not set.
					var barCode = ProgressivesHelper.GenerateNewCardBarcodeEAN13(insertUow, "Vouchers", prefix);

					var voucher = new Vouchers(uow)
					{
						VoucherGeneratorId = voucherGenerator,
						StoreId = store,
						CashRegister = cashRegister,
						VoucherNumber = voucherNumber,
						DiscountValue = 0,
						DiscountPercentage = 0,
						CurrencyId = store.CompanyId.CountryId.CurrencyId,  // On applique le format financier du pays
						ContactId = contactId,
						VoucherCode = barCode,
						CreateTime = DateTime.Now,
						CreateUserId = adminUser,   // utilisateur admin de IPOS est considéré etre l'auteur de la transaction.
                    ActivationTime = DateTime.Now,
                    PromotionId = promotion
					};
                    // Expiry follows the computed period, but ActivationTime is the creation
                    // moment, not the period start.
                    voucher.ExpireDate = voucherDatePeriod.EndDate;
					// The voucher is committed first. insertUow's transaction commits only
					// afterwards, and it is rolled back if either step throws.
					uow.CommitChanges();
                    insertUow.ExplicitCommitTransaction();

					return Ok(new DiscountDTO(uow, storePromotion, contact, voucherDatePeriod.StartDate, voucherDatePeriod.EndDate));
				}
				catch
				{
					insertUow.ExplicitRollbackTransaction();
					throw;
				}
				finally
				{
					// The data layer's disposables are released on every path, including after a
					// successful return.
					if (disposableObjects != null)
					{
						foreach (var disp in disposableObjects)
							disp.Dispose();
					}
				}
			}
		}
    }
}
