/*
 * Tests the helpers that need no service. isEncryptData is checked on samples in the accepted
 * cipher shapes and on near misses. GetSign is checked against an MD5 computed here over an
 * expected string, and ConvertTimeStamp against a fixed second count. SdkTest checks only that
 * PDD.Init yields a token that is not blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Torvoza.Kingshop.Api.PDDSafe.Tests
{
    public class RulesTest
    {
        /// <summary>
        /// Every accepted sample carries this 44-character run as its main part; the rejected
        /// "#AAAA#1#" shows that a four-character part alone does not pass.
        /// </summary>
        static readonly string Payload = new string('A', 44);

        [Fact]
        public void IsEncryptDataAcceptsEachMarkerWithAndWithoutTheLeadingPart()
        {
            // Each marker (#, $, ~) appears in two shapes: marker, payload, marker, digits,
            // marker; and a form with an extra four-character part and a doubled closing marker,
            // which for ~ comes after the payload.
            var accepted = new[]
            {
                "#" + Payload + "#1785587400#", "#AAAA#" + Payload + "#1##",
                "$" + Payload + "$1785587400$", "$AAAA$" + Payload + "$1$$",
                "~" + Payload + "~1785587400~", "~" + Payload + "~AAAA~1~~",
            };
            Assert.All(accepted, data => Assert.True(ApiEncryptClient.isEncryptData(data), data));
        }

        [Fact]
        public void IsEncryptDataRejectsWhatIsNoCipher()
        {
            // Samples, in order: null, no long payload, a mismatched closing marker, a non-numeric
            // trailer, two payloads, and a marker outside #, $ and ~.
            var rejected = new[]
            {
                null,
                "#AAAA#1#",
                "#" + Payload + "#1785587400$",
                "#" + Payload + "#time#",
                "#" + Payload + "#" + Payload + "#1#",
                "%" + Payload + "%1785587400%",
            };
            Assert.All(rejected, data => Assert.False(ApiEncryptClient.isEncryptData(data), data));
        }

        [Fact]
        public void GetSignHashesSecretTopParamSortedPairsAndSecret()
        {
            var data = new Dictionary<string, string> { { "type", "pdd.open.decrypt.batch" }, { "timestamp", "1785587400" }, { "client_id", "c1" } };

            // Trace: the keys sorted ordinally are client_id, timestamp, type; each key is
            // followed by its value, the secret wraps the whole string, and the result is hashed
            // as uppercase hex.
            Assert.Equal(Md5("secclient_idc1timestamp1785587400typepdd.open.decrypt.batchsec"), OrderDecrypt.GetSign(data, "sec", null));
            // Naming "type" moves that pair to the front, and the rest stay in sorted order.
            Assert.Equal(Md5("sectypepdd.open.decrypt.batchclient_idc1timestamp1785587400sec"), OrderDecrypt.GetSign(data, "sec", "type"));
        }

        [Fact]
        public void ConvertTimeStampCountsSecondsSince1970Utc()
        {
            // Expects whole seconds since 1970 UTC for a time given with DateTimeKind.Utc.
            Assert.Equal(1785587400L, OrderDecrypt.ConvertTimeStamp(new DateTime(2026, 8, 1, 12, 30, 0, DateTimeKind.Utc)));
        }

        static string Md5(string text)
        {
            // "X2" yields uppercase hex, so these asserts hold only if GetSign also emits
            // uppercase.
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
        }
    }

    public class SdkTest
    {
        [Fact]
        public void InitGivesAToken()
        {
            PDD.Init(true);
            Assert.False(string.IsNullOrWhiteSpace(PDD.Get_patiForWait()));
        }
    }
}
