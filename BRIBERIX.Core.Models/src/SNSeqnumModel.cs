/*
 * Plain record pairing an integer Id with a string named snnum.
 */
namespace BRIBERIX.Core.Models;

public class SNSeqnumModel
{
    public int Id { get; set; }
    public string snnum { get; set; }
}
