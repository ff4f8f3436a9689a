/*
 * Sends a question as a JSON body to a remote service and returns the reply text, with a blocking
 * wrapper for callers that cannot await. Both methods catch every exception and return a string in
 * all cases: the reply, a fallback text, a timeout text or a failure message.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RegionToolkit
{
    /// <summary>
    /// AI 问答服务类。
    /// </summary>
    internal static class ChatService
    {
        public static async Task<string> SendChatRequestAsync(string question)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Serializes to a JSON object with one property named question.
                    var payload = new { question };
                    var json = JsonConvert.SerializeObject(payload);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(ServiceUrl.Resolve("https://quote-service.example/api/generate_quote.php"), content);
                    var respJson = await response.Content.ReadAsStringAsync();

                    dynamic obj = JsonConvert.DeserializeObject(respJson);
                    // 兼容：返回 data.reply 或 choices[0].text
                    string reply = obj.data?.reply ?? obj.choices?[0].text ?? "无返回内容";
                    return reply;
                }
            }
            catch (Exception ex)
            {
                return $"请求失败：{ex.Message}";
            }
        }

        public static string SendChatRequest(string question)
        {
            try
            {
                var task = SendChatRequestAsync(question);
                // Blocks for at most 30 seconds; a task not finished by then yields the timeout
                // text instead of a result.
                task.Wait(TimeSpan.FromSeconds(30));
                return task.IsCompleted ? task.Result : "请求超时";
            }
            catch (Exception ex)
            {
                return $"请求失败：{ex.Message}";
            }
        }
    }
}
