/*
 * Flattens a stored store record into a transfer object that holds only plain values, so a store
 * can be returned without its related objects. The mapping constructor copies the fields one by
 * one. It renames a few of them (Address becomes StreetName, Tel becomes PhoneNumber) and follows
 * the company relation to get the company key and the country's three-letter ISO code.
 */
using System;
using IposCoreXPO.HQR;
using DevExpress.Xpo;
using DordeTor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DordeTor.Models;

namespace IposCoreWebApi.Controllers
{
    public class StoreDTO
    {
        /// <summary>
        /// An empty instance whose properties a caller or a serializer can set one by one.
        /// </summary>
        public StoreDTO()
        {
            
        }

        public StoreDTO(UnitOfWork uow,  Stores model)
        {
            this.StoreId = model.StoreId;
            this.Code = model.Code;
            this.Name = model.Name;
            this.Description = model.Description;
            this.CompanyId = model.CompanyId.CompanyId;
            this.StreetName = model.Address;
            this.StreetNumber = model.StreetNumber;
            this.ApartmentNumber = model.ApartmentNumber;
            this.PostalCode = model.PostalCode;
            this.City = model.City;
            this.RegionCode = model.RegionCode;
            this.CountryCodeISO3 = model.CompanyId.CountryId.CodeISO3;
            this.PhoneNumber = model.Tel;
            this.Email = model.Email;
            this.LocationLat = model.LocationLat;
            this.LocationLong = model.LocationLong;
            this.OpenDate = model.OpenDate;
            this.CloseDate = model.CloseDate;
        }
        public int StoreId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int CompanyId { get; set; }
        public string StreetName { get; set; }
        public string StreetNumber { get; set; }
        public string ApartmentNumber { get; set; }

        public string PostalCode { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        public string CountryCodeISO3 { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// The coordinates stay null when the store has no location.
        /// </summary>
        public decimal? LocationLat { get; set; }
        public decimal? LocationLong { get; set; }

        public DateTime? OpenDate { get; set; }
        public DateTime? CloseDate { get; set; }
    }
}
