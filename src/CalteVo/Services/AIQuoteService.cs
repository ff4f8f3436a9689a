/*
 * Serializes a work item to JSON, posts it to the quote endpoint and unwraps the data field of the
 * JSON reply into an AIQuoteResult. The blocking wrapper runs the async call on the thread pool
 * and waits up to 30 seconds, and any failure comes back as null.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CalteVo.Models;

namespace CalteVo.Services
{
    public static class AIQuoteService
    {
        public static async Task<AIQuoteResult> SendQuoteRequestAsync(object info)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    string json = JsonConvert.SerializeObject(info);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(RegionToolkit.ServiceUrl.Resolve("https://quote-api.example/api/generate_quote.php"), content);
                    string resJson = await response.Content.ReadAsStringAsync();

                    var wrapper = JsonConvert.DeserializeObject<QuoteResponseWrapper>(resJson);
                    // Null when the reply parses to null or carries no data object.
                    return wrapper?.data;
                }
            }
            catch
            {
                return null;
            }
        }

        // 同步包装方法，便于 AutoCAD 命令中直接调用
        public static AIQuoteResult SendQuoteRequest(object info)
        {
            try
            {
                var task = Task.Run(() => SendQuoteRequestAsync(info));
                task.Wait(TimeSpan.FromSeconds(30));

                // The async method catches its own exceptions, so a completed task holds either
                // the parsed data or null. A task still running after 30 seconds is left behind
                // and null is returned.
                return task.IsCompleted ? task.Result : null;
            }
            catch
            {
                return null;
            }
        }

        private class QuoteResponseWrapper
        {
            public int code { get; set; }
            public AIQuoteResult data { get; set; }
        }
    }
}
