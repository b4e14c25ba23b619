/*
 * Tests the device classes in two ways. Some tests feed hand-built answers straight into a class's
 * BuildResponse or GetErrorDescription, with no terminal involved. Others drive PosManager against
 * a Rig for the failures a till can meet: a terminal slower than the timeout, a baud rate that is
 * not a number, a zero amount, a terminal id mismatch, a second purchase on a busy device, and a
 * response handler that throws. Descriptions are compared as exact strings, so null and empty are
 * different outcomes.
 */
using System;
using System.Threading;
using Xunit;

namespace PosManager.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("00", true, null)]
        [InlineData("51", false, "موجودی کافی نمی باشد")]
        [InlineData("77", false, "مشکلی در پرداخت با دستگاه به وجود آمده است")]
        public void BankParsian_maps_the_answer_code(string code, bool success, string description)
        {
            // The BankParsian answer is nested TLV: RS holds the code, and RS, AM and RN go into
            // an inner message whose text becomes the value of the outer RP tag.
            var fields = new TlvMessage();
            fields.AddTag("RS", code);
            fields.AddTag("AM", "15000");
            fields.AddTag("RN", "000000000001");
            var answer = new TlvMessage();
            answer.AddTag("RP", fields.ToString());

            Response response = new BankParsian("unused", 1000).BuildResponse(answer.ToString());

            Assert.Equal(success, response.Success);
            // ErrorCode is the numeric value of the code, so "00" gives 0 and "51" gives 51. The
            // successful row expects a null description.
            Assert.Equal(int.Parse(code), response.ErrorCode);
            Assert.Equal(description, response.ErrorDescription);
            Assert.Equal(15000, response.Amount);
            Assert.Equal("000000000001", response.ReferenseNumber);
        }

        [Theory]
        [InlineData("0", true, null, true)]
        [InlineData("-998", false, "زمان تراکنش به پایان رسیده است", true)]
        [InlineData("51", false, null, true)]
        [InlineData("-1", false, "عملیات لغو شد", false)]
        public void IranKish_maps_the_answer_code(string code, bool success, string description, bool withCardAndReference)
        {
            // Only rows with withCardAndReference include Pan, RRN and TraceNo, so the "-1" row
            // checks that an answer without them still parses.
            string answer = "<Response><RespCode>" + code + "</RespCode><Amount>15000</Amount>"
                + (withCardAndReference ? "<Pan>603799******7890</Pan><RRN>000000000001</RRN><TraceNo>000001</TraceNo>" : "")
                + "<TransactionDate>20261213</TransactionDate>"
                + "<TransactionTime>101500</TransactionTime><TerminalId>12345678</TerminalId></Response>";

            Response response = new IranKish("SN1", "ACC1", "12345678", "/dev/no-such-port", 1000).BuildResponse(answer);

            Assert.Equal(success, response.Success);
            Assert.Equal(int.Parse(code), response.ErrorCode);
            Assert.Equal(description, response.ErrorDescription);
            // DateTime is TransactionDate and TransactionTime joined by one space, whatever the
            // code.
            Assert.Equal("20261213 101500", response.DateTime);
        }

        [Theory]
        [InlineData(117, "خطا در بازکردن پورت سریال")]
        [InlineData(150, "")]
        public void BankMellat_describes_the_return_code(int code, string description)
        {
            // Return code 117 has its own text, while 150 yields an empty string rather than null.
            Assert.Equal(description, new BankMellat("unused", "115200", 1000)
                .GetErrorDescription(new POS_PC_v3.Result { ReturnCode = code }));
        }

        [Theory]
        [InlineData(true, 0, "65", "کلمه عبور اشتباه وارد شده است")]
        [InlineData(true, 0, "99", "مشکلی در پرداخت با دستگاه به وجود آمده است")]
        [InlineData(false, 2, null, "مشکلی در پرداخت با دستگاه به وجود آمده است")]
        public void BankSepah_describes_the_answer(bool success, int errorCode, string reasonCode, string description)
        {
            // A successful library result takes its text from TransactionInfo.ReasonCode, where
            // "65" has its own message and "99" gets the text BankParsian gives for "77". A failed
            // result with ErrorCode 2 and no TransactionInfo gets that same text.
            var response = new Commander.Bean.ResponseBean { Success = success, ErrorCode = errorCode };
            if (reasonCode != null)
                response.TransactionInfo = new Commander.Bean.TransactionInfo { ReasonCode = reasonCode };

            Assert.Equal(description, new BankSepah("unused", "115200", 1000).GetErrorDescription(response));
        }

        [Theory]
        [InlineData(true, 0, "51", "کمبود وجه")]
        [InlineData(true, 0, "00", "")]
        [InlineData(false, 15, null, "بازه زمانی انجام تراکنش پایان یافته است")]
        public void BankShahr_describes_switch_and_library_codes(bool success, int errorCode, string responseCode, string description)
        {
            // When Success is true, the text comes from TransactionInfo.ResponseCode, and "00"
            // gives an empty string. When it is false, the library ErrorCode is mapped instead; 15
            // is also what BankShahr reports on a timeout below.
            var response = new PAX.PCPOS.Response { Success = success, ErrorCode = errorCode };
            if (responseCode != null)
                response.TransactionInfo = new PAX.PCPOS.TransactionInfo { ResponseCode = responseCode };

            Assert.Equal(description, new BankShahr("unused", "115200", 1000).GetErrorDescription(response));
        }

        /// <summary>
        /// Each row gives the ErrorCode a device reports when the terminal answers too late. The
        /// -998 and 15 match the mapping rows above, while BankParsian reports 0. Setups pass 1000,
        /// except BankParsian's, which passes 1.
        /// </summary>
        public static TheoryData<PosType, int, Action<PosManager, string>> SlowTerminal()
        {
            return new TheoryData<PosType, int, Action<PosManager, string>>
            {
                { PosType.BankParsian, 0, (m, port) => m.SetupBankParsianPos(port, 1) },
                { PosType.BankShahr, 15, (m, port) => m.SetupBankShahrPos(port, "115200", 1000) },
                { PosType.IranKish, -998, (m, port) => m.SetupIranKishPos("SN1", "ACC1", "12345678", port, 1000) },
                { PosType.BankSepah, 2, (m, port) => m.SetupBankSepahPos(port, "115200", 1000) },
                { PosType.BankMellat, 107, (m, port) => m.SetupBankMellatPos(port, "115200", 1000) },
                { PosType.BankAyandeh, -1, (m, port) => m.SetupBankAyandehPos(port, "115200", 1000) },
            };
        }

        [Theory]
        [MemberData(nameof(SlowTerminal))]
        public void No_answer_in_time_comes_back_failed(PosType posType, int errorCode, Action<PosManager, string> setup)
        {
            // With delay 2500 the rig's answer is held back, so each purchase has to end through
            // the device's own timeout handling, still within Rig.Purchase's 20 s wait.
            using (var rig = new Rig(delay: 2500))
            {
                var manager = new PosManager();
                setup(manager, rig.Pc);

                Response response = Rig.Purchase(manager, posType);

                Assert.False(response.Success);
                Assert.Equal(errorCode, response.ErrorCode);
                // The description must be non-empty even where the code is 0, as for BankParsian.
                Assert.NotEmpty(response.ErrorDescription);
            }
        }

        public static TheoryData<PosType, int, Action<PosManager>> BadBaudRate()
        {
            return new TheoryData<PosType, int, Action<PosManager>>
            {
                { PosType.BankShahr, 0, m => m.SetupBankShahrPos("/dev/no-such-port", "fast", 1000) },
                { PosType.BankSepah, 0, m => m.SetupBankSepahPos("/dev/no-such-port", "fast", 1000) },
                // int.Parse throws inside BankMellat; PosManager reports that as its own failure.
                { PosType.BankMellat, -9999, m => m.SetupBankMellatPos("/dev/no-such-port", "fast", 1000) },
            };
        }

        [Theory]
        [MemberData(nameof(BadBaudRate))]
        public void Baud_rate_that_is_not_a_number_comes_back_failed(PosType posType, int errorCode, Action<PosManager> setup)
        {
            var manager = new PosManager();
            // Setup must not throw on the bad baud rate; the failure has to come back later as a
            // response with a description.
            setup(manager);

            Response response = Rig.Purchase(manager, posType);

            Assert.False(response.Success);
            Assert.Equal(errorCode, response.ErrorCode);
            Assert.NotEmpty(response.ErrorDescription);
        }

        [Fact]
        public void Amount_of_zero_is_refused_by_the_terminal()
        {
            // The rig keeps its default answer code "00", so the refusal and its text are tied to
            // the zero amount alone.
            using (var rig = new Rig())
            {
                var manager = new PosManager();
                manager.SetupBankShahrPos(rig.Pc, "115200", 5000);

                Response response = Rig.Purchase(manager, PosType.BankShahr, 0);

                Assert.False(response.Success);
                Assert.Equal("مبلغ نادرست", response.ErrorDescription);
            }
        }

        [Fact]
        public void IranKish_with_another_terminal_id_comes_back_failed()
        {
            using (var rig = new Rig())
            {
                var manager = new PosManager();
                // The setup passes terminal id 87654321 while the rig answers with 12345678, as
                // the approval test checks; this mismatch gives -202 with its own text.
                manager.SetupIranKishPos("SN1", "ACC1", "87654321", rig.Pc, 5000);

                Response response = Rig.Purchase(manager, PosType.IranKish);

                Assert.False(response.Success);
                Assert.Equal(-202, response.ErrorCode);
                Assert.Equal("تنظیمات ترمینال دستگاه اشتباه است", response.ErrorDescription);
            }
        }

        /// <summary>BankParsian answers before its PurchaseAsync returns; BankMelli's library answers later, from its own thread.</summary>
        public static TheoryData<PosType, Action<PosManager, string>> BusyDevice()
        {
            return new TheoryData<PosType, Action<PosManager, string>>
            {
                { PosType.BankParsian, (m, port) => m.SetupBankParsianPos(port, 5) },
                { PosType.BankMelli, (m, port) => m.SetupBankMelliPos(port, "115200", 5000) },
            };
        }

        [Theory]
        [MemberData(nameof(BusyDevice))]
        public void PurchaseAsync_refuses_a_second_purchase_on_a_busy_device(PosType posType, Action<PosManager, string> setup)
        {
            using (var rig = new Rig(delay: 1500))
            {
                var manager = new PosManager();
                setup(manager, rig.Pc);
                Response response = null;
                var done = new ManualResetEvent(false);
                manager.ResponseEvent += (type, r) => { response = r; done.Set(); };

                Assert.True(manager.PurchaseAsync(posType, 15000));
                Thread.Sleep(500);
                // The single awaited response must belong to the first purchase: successful and
                // for 15000, not the refused 20000.
                Assert.False(manager.PurchaseAsync(posType, 20000));

                Assert.True(done.WaitOne(10000));
                Assert.True(response.Success);
                Assert.Equal(15000, response.Amount);
            }
        }

        [Fact]
        public void Device_is_free_again_after_the_response_handler_throws()
        {
            using (var rig = new Rig())
            {
                var manager = new PosManager();
                manager.SetupBankParsianPos(rig.Pc, 5);
                int calls = 0;
                var thrown = new ManualResetEvent(false);
                // Throws for the response and again for the failed response that reports the first throw.
                manager.ResponseEvent += (type, r) =>
                {
                    // Calls past the second return quietly, so this handler does no harm once
                    // Rig.Purchase adds its own for the next sale.
                    if (++calls > 2)
                        return;
                    if (calls == 2)
                        thrown.Set();
                    throw new InvalidOperationException("The till could not show the response");
                };

                Assert.True(manager.PurchaseAsync(PosType.BankParsian, 15000));
                Assert.True(thrown.WaitOne(10000));
                // The pause gives the manager time to finish handling the second throw. The later
                // success then shows the device was released despite both exceptions.
                Thread.Sleep(500);
                Assert.True(Rig.Purchase(manager, PosType.BankParsian).Success);
            }
        }
    }
}
