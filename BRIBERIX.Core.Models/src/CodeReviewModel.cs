/*
 * CodeReviewModel maps a stored text entry, kept in a text-typed column, with an optional
 * timestamp and a filename of at most 512 characters. CodeReviewRequestModel carries the same
 * three fields without Id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models;

[Table("CODE_REVIEW")]
public class CodeReviewModel
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    public DateTime? Datetime { get; set; }
    [Column(TypeName = "text")]
    public string? Text { get; set; }
    [MaxLength(512)]
    public string? Filename { get; set; }
}

public class CodeReviewRequestModel
    {
        public string? Text { get; set; }
        public string? Filename { get; set; }
        public DateTime? Datetime { get; set; } = null;
    }
