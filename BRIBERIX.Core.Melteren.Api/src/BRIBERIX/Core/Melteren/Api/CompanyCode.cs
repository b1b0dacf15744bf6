/*
 * Holds one key and code pair, which Globals binds from the "CompanyCodeList" setting.
 */
using BRIBERIX.Core.Helper;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Melteren.Api
{
    public class CompanyCode
    {
        public string Key { get; set; }
        public string Code { get; set; }
    }
}
