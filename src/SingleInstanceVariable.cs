using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// Process-wide values shared by the shop program and the library. The program adds an entry
    /// with ID = ApiGuID and items tagged by guid; OrderDecrypt.DecryptValue fills the matching
    /// items in.
    /// </summary>
    public class SingleInstanceVariable
    {
        public static List<ApiLogInfo> ApiLogs { get; set; } = new List<ApiLogInfo>();
        public static Guid ApiGuID { get; set; }
    }

    /// <summary>
    /// One log entry, with an item per tagged call.
    /// </summary>
    public class ApiLogInfo
    {
        public Guid ID { get; set; }
        public List<ApiLogParameter> Parameter { get; set; }
    }

    /// <summary>
    /// One call's request, result and outcome.
    /// </summary>
    public class ApiLogParameter
    {
        public Guid guid { get; set; }
        public string Result { get; set; }
        public bool IsSuccess { get; set; }
        public string RequestParam { get; set; }
        public DateTime RequestDateTime { get; set; }
        public string ThirdApiName { get; set; }
    }
}
