/*
 * Reply carrying a status code and message with a nested, counted list of order records,
 * deserialized from JSON by property name.
 */
using System.Collections.Generic;

namespace Torvoza.Kingshop.Api.PDDSafe
{
    public class GetSensitiveDataResponse
    {
        public string code { get; set; }
        public string msg { get; set; }
        public SensitiveDataResponseList orderSensitiveInfo { get; set; }
    }

    public class SensitiveDataResponseList
    {
        public int num { get; set; }
        /// <summary>
        /// num is whatever the sender reports; nothing here derives it from orderList.
        /// </summary>
        public List<orderSensitiveInfo> orderList { get; set; }
    }
}
