/*
 * Exercises the licence commands by typing them into the host, then checks what they print and
 * what state LicenseChecker is left in. The constructor and Dispose both clear the licence, so
 * each test starts with no code and no features and passes none on. Tests that need an activated
 * state call Licensed, which sets that state directly rather than asking the service. Each code
 * these tests send to the service comes back refused, and stopping ServicesStandIn turns the
 * request into a network error instead. Dialogs the commands open are answered through
 * RunAnswering, and the dialog texts are checked in the output.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AutoCADHost;
using Xunit;

namespace RegionToolkit.Tests
{
    /// <summary>Licence commands against the services stand-in, which refuses every code.</summary>
    public class LicenseCommandTests : HostTest, IDisposable
    {
        // The state a fresh host has (no code, no features), and none left behind for other tests.
        public LicenseCommandTests() => LicenseChecker.ClearLicense();
        /// <summary>
        /// xUnit calls Dispose after each test because the class implements IDisposable, so a code
        /// or feature set that a test leaves behind never reaches later tests sharing the same
        /// host.
        /// </summary>
        public void Dispose() => LicenseChecker.ClearLicense();

        /// <summary>Types the code into the licence dialog and presses OK; other dialogs get OK.</summary>
        private static Func<Form, DialogResult> Typing(string code) => form =>
        {
            // Every TextBox that AIQuoteTests.All yields for the form gets the code. A MessageBox
            // yields none, so the same answerer also works for the result boxes that follow the
            // code dialog.
            foreach (var box in AIQuoteTests.All(form).OfType<TextBox>()) box.Text = code;
            // OK confirms the code dialog and also dismisses any message box that reports the
            // result.
            return DialogResult.OK;
        };

        [Fact]
        public void InputLicenseWithAnyCodeIsRefusedAndTheStatusSaysNotLicensed()
        {
            // LICENSESTATUS runs after the dialog has been answered, so it reports the status that
            // the refusal left behind.
            var output = RunAnswering(Typing("ABC-123"), "INPUTLICENSE", "LICENSESTATUS");
            Assert.Contains("[对话框] 输入内测邀请码", output);
            Assert.Contains("内测验证结果：未内测", output);
            Assert.Contains("验证失败，请检查邀请码是否正确。", output);
            Assert.Contains("当前内测状态：未内测", output);
            // Cancelling the same dialog takes the cancel branch instead, which prints its own
            // message and sends nothing.
            Assert.Contains("内测码输入已取消。", RunAnswering(f => DialogResult.Cancel, "INPUTLICENSE"));
        }

        [Fact]
        public void WithTheServicesStoppedACodeEndsInTheNetworkErrorPathAndStaysLocked()
        {
            // The service is restarted in finally, so later tests find it running even if the host
            // call throws.
            ServicesStandIn.Stop();
            string output;
            // TESTGRACEPERIOD runs while the status is still the network error. Its message shows
            // that this state grants no grace-period access.
            try { output = RunAnswering(Typing("ABC-123"), "INPUTLICENSE", "LICENSESTATUS", "TESTGRACEPERIOD"); }
            finally { ServicesStandIn.Start(); }
            Assert.Contains("内测验证结果：网络错误", output);
            Assert.Contains("网络连接失败，请检查网络后重试。", output);
            Assert.Contains("当前内测状态：网络错误", output);
            Assert.Contains("❌ 宽限期已过或无有效内测", output);
        }

        [Fact]
        public void ActivateLicenseAsksBeforeReactivatingAndOtherwiseTakesACodeThatIsRefused()
        {
            // With a Valid status, ACTIVATELICENSE first asks on the command line whether to
            // activate again, and "否" declines.
            Licensed();
            var output = RunAnswering(f => DialogResult.Cancel, "ACTIVATELICENSE", "否");
            Assert.Contains("当前内测已激活", output);
            // The Cancel answerer would have recorded any dialog, so an output with no dialog text
            // shows that declining stops before the code dialog opens.
            Assert.DoesNotContain("[对话框]", output);
            // Once the licence is cleared there is nothing to re-activate, and ACTIVATELICENSE
            // goes straight to the code dialog.
            LicenseChecker.ClearLicense();
            Assert.Contains("内测验证结果：未内测", RunAnswering(Typing("ABC-123"), "ACTIVATELICENSE"));
        }

        [Fact]
        public void RevalidateLicenseAsksTheServiceAgainAndItsRefusalEndsTheLicence()
        {
            // This runs before Licensed, so no code is cached yet and the command stops before
            // asking the service.
            Assert.Contains("没有缓存的内测码，请先输入内测码。", Run("REVALIDATELICENSE"));
            Licensed();
            // Licensed caches TEST-CODE. Revalidation sends it, and the refusal drops the status
            // from Valid to not licensed, as LICENSESTATUS then shows.
            var output = Run("REVALIDATELICENSE", "LICENSESTATUS");
            Assert.Contains("重新验证结果：未内测", output);
            Assert.Contains("当前内测状态：未内测", output);
        }

        [Theory]
        [InlineData("CLEARLICENSE", "内测信息已清除。")]
        [InlineData("CLEARTEST", "内测数据已清除。")]
        public void ClearingAsksFirstThenDropsCodeAndFeatures(string command, string cleared)
        {
            Licensed();
            // "N" declines the confirmation, so the status set by Licensed must still be Valid.
            Assert.Contains("操作已取消。", Run(command, "N"));
            Assert.Equal(LicenseStatus.Valid, LicenseChecker.CurrentStatus);
            // "Y" confirms. USERINFO then shows both the code and the Area feature gone.
            var output = Run(command, "Y", "USERINFO");
            Assert.Contains(cleared, output);
            Assert.Contains("内测码：未设置", output);
            Assert.Contains("面积提取：✗ 未内测", output);
        }

        [Theory]
        [InlineData("TESTLICENSE", "是否已内测：True")]
        [InlineData("TESTCMD", "✅ 命令注册正常工作！")]
        [InlineData("LISTLICENSECMDS", "REVALIDATELICENSE - 重新验证内测")]
        [InlineData("DIAGNOSELICENSE", "1. LicenseChecker 状态：Valid")]
        [InlineData("TESTGRACEPERIOD", "当前不在网络错误状态，宽限期功能暂不适用")]
        [InlineData("USERINFO", "面积提取：✓ 已内测\n反查功能：✗ 未内测")]
        [InlineData("DEBUGLICENSE", "Length功能：True\nQuery功能：False")]
        [InlineData("TESTAUTH", "缓存的内测邀请码：TEST-CODE")]
        public void ReportCommandsPrintTheLicenceStateFeatureByFeature(string command, string expected)
        {
            // Unlocking Area and Length but not Query makes the reports show both ticks and
            // crosses, and both True and False. Stripping "\r" lets the expected "\n" lines match
            // CRLF output.
            Licensed("Area,Length");
            Assert.Contains(expected, Run(command).Replace("\r", ""));
        }

        [Fact]
        public void TheCodesOwnSimulationsSetTheStatusButUnlockNoFeature()
        {
            // Each simulation command takes its argument as the next typed line. TESTALLAUTH and
            // AUTHINPUT open dialogs that Typing fills with XYZ.
            var output = Run("TESTLICENSECODE", "EXPIRED") + Run("SIMPLEAUTH", "INVALID") + Run("QUICKAUTH")
                + RunAnswering(Typing("XYZ"), "TESTALLAUTH", "AUTHINPUT");
            Assert.Contains("内测状态：已过期", output);
            Assert.Contains("内测状态：无效", output);
            Assert.Contains("=== 所有测试完成 ===", output);
            Assert.Contains("输入了内测邀请码：XYZ", output);
            Assert.Contains("[对话框] 内测状态：", output);
            Assert.Contains("正在验证内测邀请码：XYZ", output);
            // Area is still False after all of these, because the simulations change only the
            // status and the features stay as the constructor cleared them.
            Assert.Contains("Area功能：False", Run("DEBUGLICENSE"));
        }

        [Fact]
        public void TestServerAsksTheServiceForEachSampleCodeAndAllAreRefused()
        {
            // The handler may be called from threads other than this one, so every access to
            // printed and threads is under a lock.
            var printed = new StringBuilder();
            var threads = new System.Collections.Generic.HashSet<int>();
            // The ID of the thread that prints each result line is recorded so the last assertion
            // can check where the answers were written.
            Action<string> seen = t => { lock (printed) { printed.Append(t); if (t.Contains("结果：")) threads.Add(Thread.CurrentThread.ManagedThreadId); } };
            Host.Printed += seen;
            try
            {
                // TESTSERVER returns before the service has answered. Splitting on the result
                // marker yields one more piece than there are matches, so the loop waits up to 20
                // s for 5 pieces, that is, four refusals.
                Run("TESTSERVER");
                for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(50))
                    lock (printed) if (printed.ToString().Split(new[] { "   结果：NotLicensed" }, StringSplitOptions.None).Length == 5) break;
                // LicenseTest's own TESTLICENSE (the command name is kept by LicenseCommands), called as the host would
                Answering(f => DialogResult.OK, () => { new LicenseTest().TestLicense(); return ""; }, () => { lock (printed) return printed.ToString().Contains("验证结果："); });
            }
            finally { Host.Printed -= seen; }
            Assert.Contains("测试内测码：NETWORK_ERROR", printed.ToString());
            // As in the polling loop, a count of 5 pieces means exactly four sample codes were
            // refused.
            Assert.Equal(5, printed.ToString().Split(new[] { "   结果：NotLicensed" }, StringSplitOptions.None).Length);
            Assert.Contains("测试内测码验证结果：NotLicensed", printed.ToString());
            // the service's answers are written to the Editor on the host's UI thread
            Assert.Equal(new[] { HostFixture.Ui(() => Thread.CurrentThread.ManagedThreadId) }, threads);
        }
    }
}
