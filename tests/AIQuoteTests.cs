using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace RegionToolkit.Tests
{
    /// <summary>AI pricing: the AI palette, its chat, and the AI commands, against the services stand-in.</summary>
    public class AIQuoteTests : HostTest
    {
        /// <summary>
        /// Walks depth first, giving each control before its own descendants; the root control
        /// itself is left out.
        /// </summary>
        internal static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        // These read the AI palette's controls and are called on the UI thread (inside HostFixture.Ui or a click).
        private static T Find<T>(Func<T, bool> match) where T : Control =>
            All(Application.OpenForms.Cast<Form>().Single(f => f.Text == "AI自动组价")).OfType<T>().First(match);

        /// <summary>
        /// First throws if no button has this exact text, so a missing button fails the test;
        /// Single in Find also throws if no form, or more than one form, has that title.
        /// </summary>
        private static Button Button(string text) => Find<Button>(b => b.Text == text);

        /// <summary>
        /// The first grid found in tree order.
        /// </summary>
        private static DataGridView Grid => Find<DataGridView>(g => true);

        /// <summary>
        /// Null when the cell holds no value, otherwise the text of that value.
        /// </summary>
        private static string Cell(int row, string column) => Grid.Rows[row].Cells[column].Value?.ToString();

        /// <summary>
        /// Reads all the columns in one UI-thread call and keeps their order, e.g. Row(0, "项目名称",
        /// "工程量") gives the first row's name, then its quantity.
        /// </summary>
        private static string[] Row(int row, params string[] columns) => HostFixture.Ui(() => columns.Select(c => Cell(row, c)).ToArray());

        /// <summary>Clicks the button answering Yes/OK to its dialogs, until done() holds; returns the dialogs' texts.</summary>
        private static string Click(string button, Func<bool> done, Action before = null) =>
            Answering(f => f.Text == "确认组价" ? DialogResult.Yes : DialogResult.OK, () => { before?.Invoke(); Button(button).PerformClick(); return ""; }, done);

        /// <summary>
        /// The invariant culture makes a decimal point parse the same under any locale; empty text
        /// throws.
        /// </summary>
        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        [Fact]
        public void AIQuotePanelListsTheSummaryItemsAndQuotesTheSelectedRow()
        {
            // 10000 × 5000 drawing units is listed below as 50.00 m², so the units are read as
            // millimetres: 10 m × 5 m.
            Rectangle(0, 0, 10000, 5000);
            Run("NEWCONSTRUCT", "ALL", "", "地面铺装", "REGIONPANEL", "AIQUOTEPANEL");
            Assert.Equal(new[] { "地面铺装", "50.00", "m²" }, Row(0, "项目名称", "工程量", "单位"));
            // The row is selected inside the click action, so the selection is made on the UI
            // thread before the button is pressed.
            var dialogs = Click("组价选中行", () => Cell(0, "合价") != "", () => Grid.Rows[0].Selected = true);
            Assert.Contains("组价成功！", dialogs);
            var priced = Row(0, "综合", "单价", "合价");
            Assert.StartsWith("0111", priced[0]);
            Assert.Equal(Math.Round(50 * Number(priced[1]), 2), Number(priced[2]));
        }

        [Fact]
        public void TestAIQuoteLoadsTestItemsThatAIAutoQuotePricesOneByOne()
        {
            Assert.Contains("[对话框] AI组价测试：AI组价测试已准备就绪", RunAnswering(f => DialogResult.OK, "TESTAIQUOTE"));
            Assert.Equal("钢筋", Row(1, "项目名称")[0]);
            // The wait ends when the third row, the last of the three items, has a total.
            Assert.Contains("成功组价：3/3", Click("AI自动组价", () => Cell(2, "合价") != ""));
            for (int row = 0; row < 3; row++)
            {
                var priced = Row(row, "工程量", "单价", "合价");
                // Both values are compared after rounding to 2 places, because the panel's total
                // and this product are rounded separately.
                Assert.Equal(Math.Round(Number(priced[0]) * Number(priced[1]), 2), Number(priced[2]), 2);
            }
        }

        [Fact]
        public void ChatShowsTheReplyTheToggleFoldsItAndTheCheckboxTurnsTheButtonsOff()
        {
            Run("AIQUOTEPANEL");
            string Chat() => Find<RichTextBox>(r => true).Text;
            // The single-line text box is the question box.
            Click("发送", () => Chat().Contains("🤖 （本地服务替身）"), () => Find<TextBox>(t => !t.Multiline).Text = "地面怎么组价");
            Assert.Contains("👤 地面怎么组价", HostFixture.Ui(Chat));
            Assert.Contains("收到您的问题“地面怎么组价”", HostFixture.Ui(Chat));
            // a second question sent while the first is pending: both questions and both replies stay
            Click("发送", () => Regex.Matches(Chat(), "收到您的问题").Count == 3, () =>
            {
                // 墙面 is sent from inside the action, and 顶棚 is typed before Click presses 发送
                // again, so 墙面 is still pending. The wait for three replies counts the earlier
                // reply as well.
                Find<TextBox>(t => !t.Multiline).Text = "墙面";
                Button("发送").PerformClick();
                Find<TextBox>(t => !t.Multiline).Text = "顶棚";
            });
            foreach (var text in new[] { "👤 墙面", "👤 顶棚", "“墙面”", "“顶棚”" })
                Assert.Contains(text, HostFixture.Ui(Chat));
            Assert.DoesNotContain("正在思考中", HostFixture.Ui(Chat));
            // The fold button sits directly in the split's first panel. Each click flips
            // Panel2Collapsed, so two calls in a row give true, then false.
            bool Toggle()
            {
                var split = Find<SplitContainer>(c => true);
                Find<Button>(b => b.Parent == split.Panel1).PerformClick();
                return split.Panel2Collapsed;
            }
            Assert.True(HostFixture.Ui(Toggle));
            Assert.False(HostFixture.Ui(Toggle));
            Assert.False(HostFixture.Ui(() =>
            {
                // The box is checked again before returning, so the palette is left as it was
                // found.
                Find<CheckBox>(c => true).Checked = false;
                bool enabled = Button("AI自动组价").Enabled || Button("组价选中行").Enabled;
                Find<CheckBox>(c => true).Checked = true;
                return enabled;
            }));
        }

        [Fact]
        public void TldAutoQuotePricesItsFixedQuantityOf128Point7()
        {
            var output = Run("TLD_AUTOQUOTE");
            Assert.DoesNotContain("请求失败", output);
            // The unit price and total are read from the output, e.g. 128.7 × 87.35 = 11241.945,
            // compared after both sides are rounded to 2 places.
            var unit = Number(Regex.Match(output, @"综合单价：([\d.]+)").Groups[1].Value);
            Assert.Equal(Math.Round(128.7 * unit, 2), Number(Regex.Match(output, @"合价：([\d.]+)").Groups[1].Value), 2);
        }

        [Fact]
        public void TldTestAIShowsTheRawReplyInAnAlert()
        {
            var output = Run("TLD_TEST_AI");
            // The reply comes after the command returns, so Run with no command collects more
            // output every 50 ms, for up to 15 s.
            for (var end = DateTime.Now.AddSeconds(15); !output.Contains("API响应") && DateTime.Now < end; System.Threading.Thread.Sleep(50))
                output += Run();
            Assert.Contains("API响应：{\"code\":0", output);
            Assert.Contains("地面铺装", output);
        }

        [Fact]
        public void AIToggleSwitchesTheCommandLineSettingBothWays()
        {
            Assert.Contains("AI 命令行已启用。", Run("AITOGGLE"));
            // The second run switches the setting back, leaving it as it was before the test.
            Assert.Contains("AI 命令行已禁用。", Run("AITOGGLE"));
        }

        [Fact]
        public void WithTheServicesStoppedEachQuoteShowsItsFailure()
        {
            RunAnswering(f => DialogResult.OK, "TESTAIQUOTE");
            ServicesStandIn.Stop();
            string dialogs, output;
            try
            {
                // The button is found by its 组价 prefix, and the wait ends once its text reads
                // 组价选中行 again.
                dialogs = Click("组价选中行", () => Find<Button>(b => b.Text.StartsWith("组价")).Text == "组价选中行", () => Grid.Rows[0].Selected = true);
                output = Run("TLD_AUTOQUOTE");
            }
            finally { ServicesStandIn.Start(); }
            Assert.Contains("组价过程中发生错误：网络请求失败", dialogs);
            // After the failure, the cell holds an empty string rather than no value.
            Assert.Equal("", Row(0, "合价")[0]);
            Assert.Contains("请求失败，请检查网络或接口地址。", output);
        }
    }
}
