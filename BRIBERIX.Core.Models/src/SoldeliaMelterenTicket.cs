/*
 * Holds one ticket row in which every field besides Id is nullable, so any value may be absent.
 */
using System;

namespace BRIBERIX.Core.Models;

/// <summary>
/// Typed counterpart of SoldeliaTicketModel: the dates are DateTime, the weights are decimal, and
/// customer is an int.
/// </summary>
public class SoldeliaMelterenTicket
{
    public int Id { get; set; }
    public string? numb { get; set; }
    /// <summary>
    /// Date and time are separate DateTime values; combining them is left to callers.
    /// </summary>
    public DateTime? datein { get; set; }
    public DateTime? timein { get; set; }
    public DateTime? timeout { get; set; }
    public string? Site { get; set; }
    public string? Decal { get; set; }
    public string? License { get; set; }
    public int? customer { get; set; }
    public string? truck { get; set; }
    /// <summary>
    /// Gross, tare and net are stored independently; nothing here derives net from the other two.
    /// </summary>
    public decimal? gross { get; set; }
    public decimal? tare { get; set; }
    public decimal? net { get; set; }
    public string? vtype { get; set; }
    public string? origin { get; set; }
    public string? material { get; set; }
    /// <summary>
    /// per is a long, wider than the int used for customer.
    /// </summary>
    public long? per { get; set; }
    public string? blad { get; set; }
    public string? facility { get; set; }
    public string? rateId { get; set; }
    public string? workorder { get; set; }
    public string? scaleUOM { get; set; }
    public string? containerId { get; set; }
    public decimal? TrackingQty { get; set; }
    public string? TrackingUOM { get; set; }
    public string? RouteNum { get; set; }
    public string? Reference { get; set; }
    public string? Exception { get; set; }
}
