/*
 * Plain customer record with no key or table mapping attributes. Each property carries an
 * upper-case Display name, which UI and validation code that reads DataAnnotations use as its
 * label instead of the property name. Values stay loosely typed: flags and dates are nullable
 * strings, counts are nullable ints, and two amounts are nullable decimals.
 */
using System.ComponentModel.DataAnnotations;

namespace BRIBERIX.Core.Models;

public class CustomerModel
    {
        public int Id { get; set; }

        [Display(Name = "CUSTCODE")]
        public string? CustCode { get; set; }

        [Display(Name = "CUSTNAME")]
        public string? CustName { get; set; }

        [Display(Name = "ADDRESS1")]
        public string? Address1 { get; set; }

        [Display(Name = "ADDRESS2")]
        public string? Address2 { get; set; }

        [Display(Name = "CITY")]
        public string? City { get; set; }

        [Display(Name = "STATE")]
        public string? State { get; set; }

        [Display(Name = "ZIPCODE")]
        public string? ZipCode { get; set; }

        [Display(Name = "CUSTPHON")]
        public string? CustPhon { get; set; }

        [Display(Name = "FAX")]
        public string? Fax { get; set; }

        [Display(Name = "CONTACT")]
        public string? Contact { get; set; }

        [Display(Name = "PAYMETHOD")]
        public string? PayMethod { get; set; }

        /// <summary>
        /// This display name is mixed case, unlike the others, so labels show it exactly as
        /// doTICKET.
        /// </summary>
        [Display(Name = "doTICKET")]
        public string? DoTicket { get; set; }

        /// <summary>
        /// Active is text, not bool, so callers compare its content themselves.
        /// </summary>
        [Display(Name = "ACTIVE")]
        public string? Active { get; set; }

        [Display(Name = "CREATEDBY")]
        public string? CreatedBy { get; set; }

        /// <summary>
        /// Creation, edit and CRDATE dates are held as strings; nothing here parses or checks their
        /// format.
        /// </summary>
        [Display(Name = "CREATEDATE")]
        public string? CreateDate { get; set; }

        [Display(Name = "EDITDATE")]
        public string? EditDate { get; set; }

        [Display(Name = "EDITUSER")]
        public string? EditUser { get; set; }

        /// <summary>
        /// These numeric fields are nullable, so an unset value is null, distinct from zero.
        /// </summary>
        [Display(Name = "TICKETCOP")]
        public int? TicketCop { get; set; }

        [Display(Name = "TICKET")]
        public int? Ticket { get; set; }

        [Display(Name = "PERTOT")]
        public int? PerTot { get; set; }

        /// <summary>
        /// PerDollar and CLimit use decimal, so fractional amounts keep exact base-ten values.
        /// </summary>
        [Display(Name = "PERDOLLAR")]
        public decimal? PerDollar { get; set; }

        [Display(Name = "CLIMIT")]
        public decimal? CLimit { get; set; }

        /// <summary>
        /// VLimit, unlike CLimit, is a whole number.
        /// </summary>
        [Display(Name = "VLIMIT")]
        public int? VLimit { get; set; }

        [Display(Name = "BILLACC")]
        public string? BillAcc { get; set; }

        [Display(Name = "CRDATE")]
        public string? CrDate { get; set; }

        [Display(Name = "RESTR")]
        public string? Restr { get; set; }

        [Display(Name = "VERIFYLOADS")]
        public string? VerifyLoads { get; set; }

        [Display(Name = "ALTCONT")]
        public string? AltCont { get; set; }

        [Display(Name = "CONTACT2")]
        public string? Contact2 { get; set; }

        [Display(Name = "UPDATELOAD")]
        public string? UpdateLoad { get; set; }

        [Display(Name = "UPDATECHARGE")]
        public string? UpdateCharge { get; set; }

        [Display(Name = "LIMITF")]
        public string? LimitF { get; set; }

        [Display(Name = "VERIFYCREDIT")]
        public string? VerifyCredit { get; set; }

        [Display(Name = "SHOWPRICE")]
        public string? ShowPrice { get; set; }

        [Display(Name = "COUNTY")]
        public string? County { get; set; }

        [Display(Name = "CUSTTYPE")]
        public string? CustType { get; set; }
    }
