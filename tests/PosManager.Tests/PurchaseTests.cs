/*
 * Runs one purchase through PosManager for every device and connection row in Connections and
 * checks the Response it raises: an approval from a rig answering "00", a refusal from one
 * answering "51", and a failure when no rig answers at all. Each test builds a fresh PosManager,
 * applies the row's setup action to the rig's Pc path, then waits for the single ResponseEvent
 * through Rig.Purchase. The last test cancels a BankMelli sale while the rig holds back its
 * answer.
 */
using System;
using System.Net;
using System.Threading;
using Xunit;

namespace PosManager.Tests
{
    public class PurchaseTests
    {
        /// <summary>Each device and connection: its setup, given the serial port path (network setups ignore it).</summary>
        public static TheoryData<PosType, bool, Action<PosManager, string>> Connections()
        {
            // Each row holds the PosType passed to PurchaseAsync, whether the Rig must also listen
            // on TCP, and the setup call. Rows marked true connect to the loopback address, so the
            // port path handed to them goes unused.
            return new TheoryData<PosType, bool, Action<PosManager, string>>
            {
                { PosType.BankParsian, false, (m, port) => m.SetupBankParsianPos(port, 5) },
                { PosType.BankShahr, true, (m, port) => m.SetupBankShahrPos(IPAddress.Loopback, 5000) },
                { PosType.BankShahr, false, (m, port) => m.SetupBankShahrPos(port, "115200", 5000) },
                { PosType.IranKish, false, (m, port) => m.SetupIranKishPos("SN1", "ACC1", "12345678", port, 5000) },
                { PosType.BankSaman, true, (m, port) => m.SetupBankSamanPos(IPAddress.Loopback, Rig.TcpPort, 5000) },
                { PosType.BankSaman, false, (m, port) => m.SetupBankSamanPos(port, 5000) },
                { PosType.BankSepah, false, (m, port) => m.SetupBankSepahPos(port, "115200", 5000) },
                { PosType.BankMellat, false, (m, port) => m.SetupBankMellatPos(port, "115200", 5000) },
                { PosType.BankMellat, true, (m, port) => m.SetupBankMellatPos(IPAddress.Loopback, Rig.TcpPort, 5000) },
                { PosType.BankMelli, false, (m, port) => m.SetupBankMelliPos(port, "115200", 5000) },
                { PosType.BankAyandeh, false, (m, port) => m.SetupBankAyandehPos(port, "115200", 5000) },
                { PosType.BankAyandeh, true, (m, port) => m.SetupBankAyandehPos(IPAddress.Loopback, Rig.TcpPort, 5000) },
            };
        }

        [Theory]
        [MemberData(nameof(Connections))]
        public void Purchase_comes_back_approved(PosType posType, bool network, Action<PosManager, string> setup)
        {
            using (var rig = new Rig(network: network))
            {
                var manager = new PosManager();
                setup(manager, rig.Pc);

                Response response = Rig.Purchase(manager, posType);

                Assert.True(response.Success, response.ErrorDescription);
                Assert.Equal(posType, response.PosType);
                Assert.Equal(15000, response.Amount);
                Assert.StartsWith("6037", response.CardNumber);
                Assert.DoesNotContain("1234567890", response.CardNumber);
                // 12345678 is also the terminal id passed to the IranKish setup; RuleTests shows a
                // different id there failing with -202.
                Assert.Equal("12345678", response.TerminalNumber);
                // long.Parse accepts leading zeros, so a padded value such as "000000000001"
                // passes as 1.
                Assert.Equal(1, long.Parse(response.ReferenseNumber));
                Assert.Equal(1, long.Parse(response.TrackingNumber));
                Assert.Contains(DateTime.Now.ToString("yyyy"), response.DateTime);
            }
        }

        [Theory]
        [MemberData(nameof(Connections))]
        public void Refusal_comes_back_failed(PosType posType, bool network, Action<PosManager, string> setup)
        {
            // "51" replaces the default "00" answer code, and the check below accepts a refusal
            // reported either by a nonzero code or by a description alone.
            using (var rig = new Rig("51", network: network))
            {
                var manager = new PosManager();
                setup(manager, rig.Pc);

                Response response = Rig.Purchase(manager, posType);

                Assert.False(response.Success);
                Assert.Equal(posType, response.PosType);
                Assert.True(response.ErrorCode != 0 || !string.IsNullOrEmpty(response.ErrorDescription));
            }
        }

        [Theory]
        [MemberData(nameof(Connections))]
        public void Missing_port_comes_back_failed(PosType posType, bool network, Action<PosManager, string> setup)
        {
            var manager = new PosManager();
            // No Rig is started, so no terminal answers on serial or TCP. PurchaseAsync must still
            // return true, and the failure must still arrive as a ResponseEvent within
            // Rig.Purchase's 20 s wait.
            setup(manager, "/dev/no-such-port");

            Response response = Rig.Purchase(manager, posType);

            Assert.False(response.Success);
            Assert.Equal(posType, response.PosType);
        }

        [Fact]
        public void Waiting_BankMelli_purchase_is_cancelled()
        {
            using (var rig = new Rig(delay: 1500))
            {
                var manager = new PosManager();
                manager.SetupBankMelliPos(rig.Pc, "115200", 5000);
                int responses = 0;
                Response response = null;
                var done = new ManualResetEvent(false);
                manager.ResponseEvent += (type, r) => { response = r; Interlocked.Increment(ref responses); done.Set(); };

                Assert.True(manager.PurchaseAsync(PosType.BankMelli, 15000));
                // Waits up to 100 × 10 ms, about one second, for CancelAvailable to turn true.
                for (int i = 0; i < 100 && !manager.CancelAvailable; i++)
                    Thread.Sleep(10);
                Assert.True(manager.CancelAvailable);
                Assert.True(manager.CancelPurchase());

                Assert.True(done.WaitOne(1000));
                Assert.False(response.Success);
                Assert.False(manager.CancelAvailable);
                // The terminal's late answer to the cancelled sale arrives meanwhile and is discarded.
                Thread.Sleep(2000);
                // The count is read before the next Rig.Purchase subscribes another handler. From
                // then on, both that handler and this one run for every response, so the count
                // means one response only at this point.
                Assert.Equal(1, responses);
                Assert.True(Rig.Purchase(manager, PosType.BankMelli).Success);
            }
        }
    }
}
