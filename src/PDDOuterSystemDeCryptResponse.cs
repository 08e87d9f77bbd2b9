/*
 * Decrypt reply read by OrderDecrypt.DecryptValueBySLB. JSON keys are matched to these property
 * names, and missing keys leave null or 0. Nothing checks status during deserialization, so
 * callers must look at error_code, sub_code and their messages. order_info carries the order's
 * receiver, identity, payment and tracking fields, and risk_info carries a verify token.
 */
using System.Xml.Serialization;


namespace Torvoza.Kingshop.Api.PDDSafe
{
    public class PDDOuterSystemDeCryptResponse
    {

        
        public string page_table_id { get; set; }

        
        public string request_id { get; set; }

        
        public string client_id { get; set; }

        
        public long mall_id { get; set; }

        
        public string order_sn { get; set; }

        
        public PddOrderCipher order_info { get; set; }

        
        public string error_code { get; set; }

        
        public string error_msg { get; set; }

        
        public string sub_msg { get; set; }

        
        public string sub_code { get; set; }

        
        public Risk_Info risk_info { get; set; }
    }

    
    /// <summary>
    /// Every field is a string, including card_info_list, which is held as one string, not a list.
    /// </summary>
    public class PddOrderCipher
    {

        
        public string receiver_name { get; set; }

        
        public string receiver_phone { get; set; }

        
        public string receiver_address { get; set; }

        
        public string address { get; set; }

        
        public string id_card_name { get; set; }

        
        public string id_card_num { get; set; }

        
        public string pay_no { get; set; }

        
        public string tracking_number { get; set; }

        
        public string card_info_list { get; set; }

        
        public string inner_transaction_id { get; set; }
    }

    
    public class Risk_Info
    {

        
        public string verify_auth_token { get; set; }
    }
}
