using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace LorveNo.Infrastructure.Http
{
    /// <summary>
    /// Plain HTTP reads for the feeds. The default handler follows the http_proxy variable.
    /// </summary>
    public static class HttpRequestUtil
    {
        /// <summary>
        /// GETs path relative to baseAddress and returns the body; a non-success status throws
        /// HttpRequestException.
        /// </summary>
        public static async Task<string> Get(string baseAddress, string path)
        {
            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseAddress);
                return await client.GetStringAsync(path);
            }
        }
    }
}
