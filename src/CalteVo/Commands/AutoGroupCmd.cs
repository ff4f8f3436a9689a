/*
 * Registers TLD_AUTOQUOTE. It posts one fixed paving work item to the quote service and shows the
 * returned bill item, unit price, total and note in an alert dialog, or a failure message when no
 * result comes back.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using CalteVo.Services;

namespace CalteVo.Commands
{
    public class AutoGroupCmd
    {
        [CommandMethod("TLD_AUTOQUOTE")]
        public void RunAutoQuote()
        {
            var workItemInfo = new
            {
                item_name = "地面铺装",
                quantity = 128.7,
                material = "600×300×50 芝麻灰烧面花岗岩",
                mortar = "干混地面砂浆M15",
                location = "一层大堂"
            };

            var result = AIQuoteService.SendQuoteRequest(workItemInfo);

            // A null result covers every failure the service path reports, including the 30-second
            // wait running out, so one message serves them all.
            if (result != null)
            {
                string output = $"建议清单：{result.清单编码与名称}\n" +
                                $"综合单价：{result.综合单价} 元/㎡\n" +
                                $"合价：{result.合价} 元\n" +
                                $"说明：{result.说明}";

                Application.ShowAlertDialog(output);
            }
            else
            {
                Application.ShowAlertDialog("请求失败，请检查网络或接口地址。");
            }
        }
    }
}
