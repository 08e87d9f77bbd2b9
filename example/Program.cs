/*
 * Runs the library's calls once, in a fixed order, against a service URL and a JSON file of
 * orders, and prints each result under the call's name. The orders are encrypted first, and the
 * resulting ciphers list feeds every later step. If encryption fails, that list stays empty and
 * the steps that read ciphers[0] fail in turn. Step wraps each call in a catch, so one failure
 * prints an error line and the run goes on. The decrypt step shares state with the library through
 * SingleInstanceVariable and registers its log items before calling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Commons;

namespace Torvoza.Kingshop.Api.PDDSafe.Example
{
    /// <summary>
    /// Does a shop program's part: runs each job of the library against the service URL given, on
    /// the orders of a JSON file. The gateway's client secret comes from PDD_CLIENT_SECRET.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // With any other argument count the usage line goes to stderr and the process exits
            // with code 2 before any call is made.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Torvoza.Kingshop.Api.PDDSafe.Example.exe SERVICE_URL ORDERS_JSON");
                Environment.Exit(2);
            }
            string url = args[0];
            string sessionKey = "example-session";
            // JSON.NET maps each array element onto orderSensitiveInfo by property name.
            var orders = JsonConvert.DeserializeObject<List<orderSensitiveInfo>>(File.ReadAllText(args[1]));
            var orderDecrypt = new OrderDecrypt();
            var client = new ApiEncryptClient();
            // Starts as an empty list rather than null, so later steps still run if EncryptValue
            // throws.
            var ciphers = new List<orderSensitiveInfo>();

            PDD.PageCode = "example";
            Step("security token", () =>
            {
                PDD.Init(true);
                Console.WriteLine("  " + PDD.Get_patiForWait());
            });
            Step("EncryptValue", () =>
            {
                ciphers = orderDecrypt.EncryptValue(orders, sessionKey, url);
                Print(ciphers, true);
            });
            Step("CalculateStringIndex", () =>
            {
                foreach (var order in orderDecrypt.CalculateStringIndex(ciphers, sessionKey, url))
                    Console.WriteLine("  {0} KeyWordByPhone: {1}, KeyWordByText: {2}", order.orders_no, order.KeyWordByPhone, order.KeyWordByText);
            });
            Step("DecryptValue", () =>
            {
                // DecryptValue records its outcome in the ApiLogs entry whose ID equals ApiGuID,
                // so the entry must be added under this ID before any call is made.
                SingleInstanceVariable.ApiGuID = Guid.NewGuid();
                // There is one log item per cipher, and its guid tags the single call for that
                // order.
                var items = ciphers.Select(o => new ApiLogParameter { guid = Guid.NewGuid() }).ToList();
                SingleInstanceVariable.ApiLogs.Add(new ApiLogInfo { ID = SingleInstanceVariable.ApiGuID, Parameter = items });
                // Each order is decrypted on its own so that items[i].IsSuccess reflects only that
                // order's call.
                for (int i = 0; i < ciphers.Count; i++)
                {
                    var plain = orderDecrypt.DecryptValue(new List<orderSensitiveInfo> { ciphers[i] }, sessionKey, items[i].guid, url);
                    Print(plain, false);
                    // Both sides are serialized to JSON, so the check compares every serialized
                    // property value rather than object references.
                    Console.WriteLine("  same as the file: {0}, IsSuccess: {1}", JsonConvert.SerializeObject(plain[0]) == JsonConvert.SerializeObject(orders[i]), items[i].IsSuccess);
                }
            });
            Step("DecryptValueMask", () => Print(orderDecrypt.DecryptValueMask(ciphers, sessionKey, url), false));
            Step("DecryptValueBySLB", () =>
            {
                // Only the first order's receiver_name cipher is sent; the "receiver_name" passed
                // below names the field that is expected back.
                var request = new PDDOuterSystemDeCryptRequest.PddOrderDecryptRequest
                {
                    request_id = Guid.NewGuid().ToString(),
                    order_sn = ciphers[0].orders_no,
                    EncrypeValue = ciphers[0].receiver_name,
                };
                var response = orderDecrypt.DecryptValueBySLB(request, "receiver_name", url);
                // When order_info is null the name prints blank, and error_msg shows what the
                // service said.
                Console.WriteLine("  {0} receiver_name: {1} {2}", response.order_sn, response.order_info?.receiver_name, response.error_msg);
            });
            Step("WaybillTypeReport", () =>
            {
                orderDecrypt.WaybillTypeReport(ciphers.Select(o => o.orders_no).ToList(), 1, sessionKey, url);
                Console.WriteLine("  reported");
            });
            Step("pdd.open.decrypt.batch", () =>
            {
                var fields = new Dictionary<string, string>
                {
                    { "type", "pdd.open.decrypt.batch" },
                    { "client_id", "example-client" },
                    { "timestamp", OrderDecrypt.ConvertTimeStamp(DateTime.Now).ToString() },
                    { "data_type", "JSON" },
                    { "data_list", JsonConvert.SerializeObject(new[] { new { data_tag = ciphers[0].orders_no, encrypted_data = ciphers[0].receiver_mobile } }) },
                };
                // The sign is computed over the other five fields and added afterwards, so it
                // never covers itself; a null third argument signs all keys in sorted order.
                fields["sign"] = OrderDecrypt.GetSign(fields, Environment.GetEnvironmentVariable("PDD_CLIENT_SECRET"), null);
                // The inner Steps catch separately, so a failing DoPostByGwApi still lets the
                // relayed call run.
                Step("DoPostByGwApi", () => Console.WriteLine("  " + client.DoPostByGwApi(fields)));
                Step("DoPostByGetResponseString", () => Console.WriteLine("  " + client.DoPostByGetResponseString(fields, url)));
            });
        }

        static void Step(string name, Action action)
        {
            Console.WriteLine(name);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("  error: " + ex.Message);
            }
        }

        /// <summary>
        /// Prints every string-valued property of each order except orders_no; properties that are
        /// null have token type Null and are skipped.
        /// </summary>
        static void Print(List<orderSensitiveInfo> orders, bool checkCipher)
        {
            foreach (var order in orders)
            {
                foreach (var field in JObject.FromObject(order).Properties().Where(p => p.Value.Type == JTokenType.String && p.Name != "orders_no"))
                {
                    // With checkCipher false, the format has three placeholders, so the
                    // isEncryptData result is still computed but left out of the output.
                    Console.WriteLine(checkCipher ? "  {0} {1}: {2} (isEncryptData: {3})" : "  {0} {1}: {2}",
                        order.orders_no, field.Name, field.Value, ApiEncryptClient.isEncryptData((string)field.Value));
                }
            }
        }
    }
}
