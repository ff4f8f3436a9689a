// Stand-in for the project's web services (quote, chat and licence), for running and testing on this machine.
// It is not the real service: it listens on 127.0.0.1 only, computes a quote from the request, builds a chat reply
// from the message, and always refuses a licence. Point the plug-in at it with
// REGIONTOOLKIT_SERVICE_URL=http://127.0.0.1:PORT and start it with: mono Services.exe PORT
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Services stand-in listening on http://127.0.0.1:{port}/");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception ex) { Send(ctx, 500, new JObject { ["code"] = 500, ["message"] = ex.Message }); }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery}");
            switch (path)
            {
                case "/api/generate_quote.php":
                    if (req.HttpMethod != "POST") { Send(ctx, 405, Error(405, "POST only")); return; }
                    var q = ReadBody(req);
                    // ChatService posts {question} to this path and reads data.reply.
                    if (q["question"] != null && Text(q, "item_name", "item", "type", "project") == "")
                        Send(ctx, 200, Chat((string)q["question"], ""));
                    else
                        Send(ctx, 200, Quote(q));
                    return;
                case "/api/chat.php":
                    if (req.HttpMethod != "POST") { Send(ctx, 405, Error(405, "POST only")); return; }
                    var c = ReadBody(req);
                    Send(ctx, 200, Chat(Text(c, "message", "prompt", "question"), Text(c, "project_features")));
                    return;
                case "/api/activate.php":
                    if (req.HttpMethod != "GET") { Send(ctx, 405, Error(405, "GET only")); return; }
                    // Always refuses, whatever the code: status is never "ok", and no expiry or features are given.
                    string code = req.QueryString["code"] ?? "";
                    Send(ctx, 200, new JObject
                    {
                        ["status"] = "invalid",
                        ["message"] = code.Length == 0 ? "缺少邀请码" : "邀请码无效（本地服务替身不发放授权）"
                    });
                    return;
                default:
                    Send(ctx, 404, Error(404, "not found: " + path));
                    return;
            }
        }

        // Request fields differ by caller: item_name/item/type/project name the item, material/tile/projectFeatures
        // the material, and quantity/area/price carry the quantity (RegionPanel sends it as price, area being text).
        private static JObject Quote(JObject q)
        {
            string item = Text(q, "item_name", "item", "type", "project");
            string material = Text(q, "material", "tile", "projectFeatures");
            if (item == "") return Error(400, "缺少清单项目名称");
            decimal quantity = Number(q, "quantity", "area", "price");
            int itemSum = item.Sum(ch => (int)ch), materialSum = material.Sum(ch => (int)ch);
            // Unit price: a base per item plus a part per material, both from the characters of the text.
            decimal unit = Math.Round(40m + itemSum % 600 / 10m + material.Length * 1.5m + materialSum % 400 / 20m, 2);
            decimal total = quantity * unit;
            string listCode = "0111" + (itemSum % 100000).ToString("D5");
            return new JObject
            {
                ["code"] = 0,
                ["message"] = "ok",
                ["data"] = new JObject
                {
                    ["清单编码与名称"] = $"{listCode} {item}",
                    ["综合单价"] = (double)unit,
                    ["合价"] = (double)total,
                    ["说明"] = $"按“{item}”与“{(material == "" ? "未注明材料" : material)}”计价：合价 = 工程量 {quantity} × 综合单价 {unit} = {total}（本地服务替身计算）"
                }
            };
        }

        private static JObject Chat(string message, string features)
        {
            if (string.IsNullOrWhiteSpace(message)) return Error(400, "消息为空");
            string reply = $"（本地服务替身）收到您的问题“{message.Trim()}”，共 {message.Trim().Length} 字。"
                + (features == "" ? "" : $"结合项目特征（{features.Split('\n').Length} 行）：")
                + "组价时请按清单项目、材料和工程量计算，合价 = 工程量 × 综合单价。";
            return new JObject { ["code"] = 0, ["message"] = "ok", ["data"] = new JObject { ["reply"] = reply } };
        }

        private static JObject Error(int code, string message) => new JObject { ["code"] = code, ["message"] = message };

        private static string Text(JObject o, params string[] names) =>
            names.Select(n => o[n]).Where(t => t != null && t.Type == JTokenType.String).Select(t => ((string)t).Trim())
                 .FirstOrDefault(s => s != "") ?? "";

        private static decimal Number(JObject o, params string[] names) =>
            names.Select(n => o[n]).Where(t => t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer))
                 .Select(t => (decimal)t).FirstOrDefault();

        // JSON bodies (quote and chat callers) and form bodies (MiniChatService's prompt=...) both become a JObject.
        private static JObject ReadBody(HttpListenerRequest req)
        {
            string body;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            if ((req.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
            {
                var o = new JObject();
                foreach (var pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split(new[] { '=' }, 2);
                    o[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                }
                return o;
            }
            return string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        }

        private static void Send(HttpListenerContext ctx, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
