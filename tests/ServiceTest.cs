/*
 * Integration tests that run OrderDecrypt and ApiEncryptClient against the python service StandIn
 * starts. xUnit builds one StandIn for the class and hands it to the constructor, so every test
 * shares its URL and the replaced default proxy. Ciphers come from the service, so each test first
 * encrypts the fixed Orders() and works on the result. Failure paths are covered as well: blank
 * tokens, an empty order list, a tampered cipher, a wrong signing secret, and an address that
 * refuses connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Kingshop.Commons;
using Xunit;

namespace Torvoza.Kingshop.Api.PDDSafe.Tests
{
    public class ServiceTest : IClassFixture<StandIn>
    {
        /// <summary>
        /// Nothing listens on loopback port 1, so requests there fail with a WebException.
        /// </summary>
        const string Unreachable = "http://127.0.0.1:1";

        readonly StandIn _standIn;

        /// <summary>
        /// xUnit creates a new ServiceTest for each test method, so this instance is not shared
        /// between tests.
        /// </summary>
        readonly OrderDecrypt _orderDecrypt = new OrderDecrypt();

        public ServiceTest(StandIn standIn)
        {
            _standIn = standIn;
        }

        /// <summary>
        /// Returns fresh objects on each call, so mutated or tampered lists never leak into a later
        /// comparison. Both orders share one mobile number so that CalculateStringIndex can be
        /// shown to give equal indexes.
        /// </summary>
        static List<orderSensitiveInfo> Orders()
        {
            return new List<orderSensitiveInfo>
            {
                new orderSensitiveInfo { orders_no = "260801-001", receiver_name = "Wang Fang", receiver_mobile = "13800138000", receiver_address = "12 Lake Road",
                    KeyWordByPhone = "13800138000", KeyWordByText = "Wang Fang" },
                new orderSensitiveInfo { orders_no = "260801-002", receiver_name = "Li Lei", receiver_mobile = "13800138000", receiver_address = "3 Hill Street",
                    KeyWordByPhone = "13800138000", KeyWordByText = "Li Lei" },
            };
        }

        List<orderSensitiveInfo> Encrypted()
        {
            // Any non-blank token is accepted here; " " is refused with "AccessToken is blank".
            return _orderDecrypt.EncryptValue(Orders(), "token", _standIn.Url);
        }

        [Fact]
        public void EncryptValueThenDecryptValueGivesThePlainValuesAndLogsTheCall()
        {
            var ciphers = Encrypted();
            Assert.Equal(2, ciphers.Count);
            // All five string fields come back in cipher form, including the two keyword fields.
            Assert.All(ciphers.SelectMany(o => new[] { o.receiver_name, o.receiver_mobile, o.receiver_address, o.KeyWordByPhone, o.KeyWordByText }),
                cipher => Assert.True(ApiEncryptClient.isEncryptData(cipher), cipher));

            SingleInstanceVariable.ApiGuID = Guid.NewGuid();
            var decrypted = new ApiLogParameter { guid = Guid.NewGuid() };
            var refused = new ApiLogParameter { guid = Guid.NewGuid() };
            // ApiLogs is static, so entries from every test accumulate for the life of the
            // process.
            SingleInstanceVariable.ApiLogs.Add(new ApiLogInfo { ID = SingleInstanceVariable.ApiGuID, Parameter = new List<ApiLogParameter> { decrypted, refused } });

            var plain = _orderDecrypt.DecryptValue(ciphers, "token", decrypted.guid, _standIn.Url);
            Assert.Equal(JsonConvert.SerializeObject(Orders()), JsonConvert.SerializeObject(plain));
            Assert.True(decrypted.IsSuccess);
            Assert.Contains("Wang Fang", decrypted.Result);
            Assert.Contains(ciphers[0].receiver_name, decrypted.RequestParam);
            Assert.Equal("/api/kingshop/DecryptValue", decrypted.ThirdApiName);
            // The second item stays untouched, which shows DecryptValue writes only to the item
            // whose guid it is given.
            Assert.Null(refused.Result);

            var tampered = ciphers[0].receiver_name;
            // Replaces the sixth character with B, or with C if it already is B, so the length
            // stays the same but the content changes.
            ciphers[0].receiver_name = tampered.Substring(0, 5) + (tampered[5] == 'B' ? 'C' : 'B') + tampered.Substring(6);
            // Assert.Throws requires exactly System.Exception, not a subclass.
            var error = Assert.Throws<Exception>(() => _orderDecrypt.DecryptValue(ciphers, "token", refused.guid, _standIn.Url));
            Assert.Contains("does not decrypt", error.Message);
            // A refused decrypt is still recorded: IsSuccess stays false and ThirdApiName is set.
            Assert.False(refused.IsSuccess);
            Assert.Equal("/api/kingshop/DecryptValue", refused.ThirdApiName);
        }

        [Fact]
        public void DecryptValueMaskMasksAndCalculateStringIndexMatchesEqualValues()
        {
            var ciphers = Encrypted();

            var masked = _orderDecrypt.DecryptValueMask(ciphers, "token", _standIn.Url);
            // The mobile "13800138000" keeps its first 3 and last 4 digits. "Wang Fang" (9
            // characters) keeps W plus 8 stars, and "12 Lake Road" (12 characters) keeps 1 plus 11
            // stars.
            Assert.Equal(new[] { "138****8000", "W********", "1***********" },
                new[] { masked[0].receiver_mobile, masked[0].receiver_name, masked[0].receiver_address });

            var indexed = _orderDecrypt.CalculateStringIndex(ciphers, "token", _standIn.Url);
            Assert.Equal(indexed[0].KeyWordByPhone, indexed[1].KeyWordByPhone);
            Assert.NotEqual(indexed[0].KeyWordByText, indexed[1].KeyWordByText);
            // The index is plain text, not a cipher.
            Assert.False(ApiEncryptClient.isEncryptData(indexed[0].KeyWordByPhone));
        }

        [Fact]
        public void DecryptValueBySLBFillsTheFieldThatApiNameNames()
        {
            var cipher = Encrypted()[0];
            // mall_id 7 is checked again on the second response, so the request fields are echoed
            // back.
            var request = new PDDOuterSystemDeCryptRequest.PddOrderDecryptRequest { request_id = "r1", order_sn = cipher.orders_no, mall_id = 7 };

            request.EncrypeValue = cipher.receiver_name;
            var byName = _orderDecrypt.DecryptValueBySLB(request, "receiver_name", _standIn.Url);
            Assert.Equal("Wang Fang", byName.order_info.receiver_name);
            Assert.Equal("r1", byName.request_id);

            request.EncrypeValue = cipher.receiver_mobile;
            // This overload takes an extra token argument, and "receiver_phone" makes the answer
            // fill order_info.receiver_phone.
            var byPhone = _orderDecrypt.DecryptValueBySLB(request, "receiver_phone", "verify-token", _standIn.Url);
            Assert.Equal("13800138000", byPhone.order_info.receiver_phone);
            Assert.Equal(7, byPhone.mall_id);
        }

        [Fact]
        public void WaybillTypeReportCompletesAndCallsThrowWhenTheServiceFails()
        {
            _orderDecrypt.WaybillTypeReport(new List<string> { "260801-001", "260801-002" }, 1, "token", _standIn.Url);
            Assert.Equal("order_sn_list is empty", Assert.Throws<Exception>(() => _orderDecrypt.WaybillTypeReport(new List<string>(), 1, "token", _standIn.Url)).Message);
            Assert.Equal("AccessToken is blank", Assert.Throws<Exception>(() => _orderDecrypt.EncryptValue(Orders(), " ", _standIn.Url)).Message);
            Assert.Equal("AccessToken is blank", Assert.Throws<Exception>(() => _orderDecrypt.CalculateStringIndex(Orders(), " ", _standIn.Url)).Message);

            // ThrowsAny also accepts subclasses of WebException.
            Assert.ThrowsAny<WebException>(() => _orderDecrypt.WaybillTypeReport(new List<string> { "260801-001" }, 1, "token", Unreachable));
            Assert.ThrowsAny<WebException>(() => _orderDecrypt.EncryptValue(Orders(), "token", Unreachable));
            Assert.ThrowsAny<WebException>(() => _orderDecrypt.CalculateStringIndex(Orders(), "token", Unreachable));
        }

        [Fact]
        public void GatewayDecryptsASignedBatchDirectlyAndRelayed()
        {
            var cipher = Encrypted()[0].receiver_name;
            var client = new ApiEncryptClient();
            // Builds a fresh field set signed with the given secret, so the same cipher can be
            // sent under the right and the wrong secret.
            Func<string, Dictionary<string, string>> signed = secret =>
            {
                var fields = new Dictionary<string, string>
                {
                    { "type", "pdd.open.decrypt.batch" },
                    { "client_id", "test-client" },
                    { "timestamp", OrderDecrypt.ConvertTimeStamp(DateTime.Now).ToString() },
                    { "data_type", "JSON" },
                    { "data_list", JsonConvert.SerializeObject(new[] { new { data_tag = "260801-001", encrypted_data = cipher } }) },
                };
                fields["sign"] = OrderDecrypt.GetSign(fields, secret, null);
                return fields;
            };

            // DoPostByGwApi takes no URL and goes to the gateway's fixed host, which the fixture's
            // proxy sends to the script; DoPostByGetResponseString goes through the service URL.
            foreach (var answer in new[] { client.DoPostByGwApi(signed(StandIn.Secret)), client.DoPostByGetResponseString(signed(StandIn.Secret), _standIn.Url) })
            {
                Assert.Equal("Wang Fang", (string)JObject.Parse(answer).SelectToken("open_decrypt_batch_response.data_decrypt_list[0].decrypted_data"));
            }
            // A wrong secret yields an error_response object instead of decrypted data.
            Assert.NotNull(JObject.Parse(client.DoPostByGwApi(signed("wrong-secret")))["error_response"]);
        }
    }
}
