/*
 * Sends a prompt as a form-encoded POST to a chat endpoint and pulls the reply text out of the
 * JSON response. The async method does the work, and the sync wrapper blocks on it. Failures come
 * back as ordinary strings, not exceptions, so callers can't tell an error from a reply by type.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RegionToolkit
{
    /// <summary>MiniChat 真正请求服务（POST form urlencoded）</summary>
    internal static class MiniChatService
    {
        /// <summary>
        /// One client is shared by all calls; its 15-second timeout makes PostAsync throw, which
        /// the catch turns into failure text.
        /// </summary>
        private static readonly HttpClient _cli = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)   // 15 秒超时
        };

        /// <summary>传 prompt → 返回大模型回复</summary>
        public static async Task<string> SendChatAsync(string prompt)
        {
            try
            {
                var form = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string,string>("prompt", prompt)
                });
                HttpResponseMessage resp = await _cli.PostAsync(ServiceUrl.Resolve("https://chat-service.example/api/chat.php"), form);
                string txt = await resp.Content.ReadAsStringAsync();
                dynamic j = JsonConvert.DeserializeObject(txt);
                // Looks for data.reply first, then a top-level reply, then falls back to fixed
                // text; for example, {"reply":"hi"} yields "hi".
                return (string)(j.data?.reply ?? j.reply ?? "无返回内容");
            }
            catch (Exception ex)
            {
                return "[聊天失败] " + ex.Message;
            }
        }

        /// <summary>同步版</summary>
        public static string SendChat(string prompt)
        {
            try
            {
                Task<string> t = SendChatAsync(prompt);
                t.Wait(TimeSpan.FromSeconds(15));   // 最多等 15 秒
                // If the 15-second wait runs out, this returns the timeout text while the request
                // keeps running in the background.
                return t.IsCompleted ? t.Result : "请求超时";
            }
            catch (Exception ex)
            {
                return "[聊天失败] " + ex.Message;
            }
        }
    }
}
