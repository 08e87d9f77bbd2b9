/*
 * Reply from the relay crypt endpoints: a status code, a message and order records.
 */
using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.PDDSafe
{
    public class CryptResponse
    {
        public string code { get; set; }
        public string msg { get; set; }
        public List<orderSensitiveInfo> orderSensitiveInfo { get; set; }
    }
}
