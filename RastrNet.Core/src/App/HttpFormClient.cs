using System;
using System.Net.Http;
using System.Text;

namespace App
{
    public static class HttpFormClient
    {
        public static string PostForm(string url, string formData)
        {
            using HttpClient httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(30.0);
            StringContent content = new StringContent(formData, Encoding.UTF8, "application/x-www-form-urlencoded");
            // Blocks the caller until the body is read; the status code is not checked, so an
            // error response body is returned as is.
            return httpClient.PostAsync(url, content).GetAwaiter().GetResult()
                .Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        public static string GetEmptyValue(bool first = false, bool second = false)
        {
            return "";
        }
    }
}
