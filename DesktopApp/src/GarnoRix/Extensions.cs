/*
 * Builds a JavaScript call from the function name and each argument serialized as JSON, e.g.
 * f("a", 2);, or f(); with no arguments. It runs that in the page and returns the JSON-encoded
 * result.
 */
using System.Threading.Tasks;

using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace GarnoRix
{
    public static class Extensions
    {
        public static async Task<string> InvokeScriptAsync(this WebView2 webView2, string functionName, params object[] parameters)
        {
            string json = functionName + "(";

            for (var i = 0; i < parameters.Length; ++i)
            {
                json += JsonConvert.SerializeObject(parameters[i]);
                if (i < parameters.Length - 1)
                    json += ", ";
            }

            json += ");";

            return await webView2.ExecuteScriptAsync(json);
        }
    }
}
