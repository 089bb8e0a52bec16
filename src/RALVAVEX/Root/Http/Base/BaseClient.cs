/*
 * Base for HTTP clients of remote services. The base address comes from the configuration key
 * BaseClient:<assembly name>, URLs are built as base/controller/action, and GET responses are
 * deserialised from JSON.
 */
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RALVAVEX.Core.Infrastructure;

namespace RALVAVEX.Root.Http.Base
{
    /// <summary>
    /// 远程接口客户端，服务地址读取配置 BaseClient:{程序集名称}
    /// </summary>
    public abstract class BaseClient
    {
        /// <summary>
        /// Static, so one HttpClient is shared by every instance of every subclass.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _baseUrl;

        protected BaseClient(Assembly assembly)
        {
            // EngineContext.Create must have run first; a missing key leaves _baseUrl null, and
            // GetFullUrl then throws on TrimEnd.
            _baseUrl = EngineContext.Current.Resolve<IConfiguration>()[$"BaseClient:{assembly.GetName().Name}"];
        }

        protected string GetFullUrl(string action, string controller)
        {
            // Trailing slashes are trimmed from the base, so base "x/" with controller C and
            // action A gives "x/C/A".
            return $"{_baseUrl.TrimEnd('/')}/{controller}/{action}";
        }

        protected async Task<T> HttpGetAsync<T>(string url)
        {
            return JsonConvert.DeserializeObject<T>(await _httpClient.GetStringAsync(url));
        }
    }
}
