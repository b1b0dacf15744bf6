/*
 * Holds one transaction record whose terse property names get readable labels through their
 * Display attributes. It combines ticket, vehicle, account and weight fields with customer details
 * and with processing and exception flags.
 */
using System.ComponentModel.DataAnnotations;

namespace BRIBERIX.Core.Models
{
    public class ScalecomModel
    {
        public int Id { get; set; }
        [Display(Name = "BTICK")]
        public string? TRNNUM { get; set; }
        [Display(Name = "SN #")]
        public string? SNum { get; set; }
        /// <summary>
        /// Date and time are kept as separate strings and are never parsed here.
        /// </summary>
        [Display(Name = "DATEIN")]
        public string? TRNDAT { get; set; }
        [Display(Name = "TIMEIN")]
        public string? TRNTIM { get; set; }
        [Display(Name = "VLICE")]
        public string? TRNLIC { get; set; }
        [Display(Name = "DECALNO")]
        public string? TRNVID { get; set; }
        [Display(Name = "BILACC")]
        public int? TRNBIL { get; set; }
        [Display(Name = "TRLNO")]
        public string? TRNBOX { get; set; }
        [Display(Name = "SACC")]
        public int? TRNHLR { get; set; }
        /// <summary>
        /// The gross, tare and net weights are non-nullable doubles, so a missing weight reads as 0
        /// rather than null.
        /// </summary>
        [Display(Name = "GROSSWGT")]
        public double TRNGRS { get; set; }
        public int? TRNSIT { get; set; }
        [Display(Name = "TOTAREW")]
        public double TRNVTR { get; set; }
        [Display(Name = "NETTON")]
        public double DETWGT { get; set; }
        public string? TRNSTS { get; set; }
        public string? CustName { get; set; }
        public string? Vehicle { get; set; }
        public int? CustCode { get; set; }
        public string? MatDesc { get; set; }
        public string? Carrier { get; set; }
        public int? CVT { get; set; }
        public string? ExceptionMessage { get; set; }
        /// <summary>
        /// HASEXCEPTIONS and MARKEDSAFE are nullable, so they can stay unset, unlike Processed,
        /// which defaults to false.
        /// </summary>
        public bool? HASEXCEPTIONS { get; set; }
        public bool Processed { get; set; }
        public bool? MARKEDSAFE { get; set; }
    }
}
