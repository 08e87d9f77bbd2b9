/*
 * Request types that OrderDecrypt.DecryptValueBySLB serializes as the JSON body of a decrypt call.
 * Property names become JSON keys exactly as written, so renaming one changes what the relay
 * receives. Under Newtonsoft defaults, unset strings go out as null and mall_id as 0.
 */
namespace Torvoza.Kingshop.Api.PDDSafe
{
    public class PDDOuterSystemDeCryptRequest
    {
        public class  PddOrderDecryptRequest
        {
            /// <remarks />
            public PddIsvDecryptSetting decrypt_set { get; set; }            /// <remarks />
            public string request_id { get; set; }            /// <remarks />
            public string page_table_id { get; set; }            /// <remarks />
            public string order_sn { get; set; }            /// <remarks />
            public string EncrypeValue { get; set; }            /// <remarks />
            public long mall_id { get; set; }
            public string Decrypt_report_type { get; set; }

        }

        /// <summary>
        /// Settings object sent under the decrypt_set key.
        /// </summary>
        public class PddIsvDecryptSetting {
            
             /// <remarks />
            public string sub_msg { get; set; }
            /// <remarks />
            public string sub_code { get; set; }
        }
    }
}
