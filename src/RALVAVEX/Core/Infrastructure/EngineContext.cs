/*
 * Holds one process-wide service provider. Resolve uses the current request's scope when an
 * HttpContext exists and the root provider otherwise. Current stays null until Create runs, and
 * each later Create call replaces it.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace RALVAVEX.Core.Infrastructure
{
    /// <summary>
    /// 全局服务定位：宿主构建 ServiceProvider 后调用一次 EngineContext.Create(provider)
    /// </summary>
    public class EngineContext
    {
        private readonly IServiceProvider _serviceProvider;

        private EngineContext(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public static EngineContext Current { get; private set; }

        public static EngineContext Create(IServiceProvider serviceProvider)
        {
            Current = new EngineContext(serviceProvider);
            return Current;
        }

        /// <summary>
        /// 有当前请求时从请求的服务中获取，否则从根容器获取
        /// </summary>
        public T Resolve<T>() where T : class
        {
            // With no registered IHttpContextAccessor or no active request, this is null and the
            // root provider answers; GetService gives null for an unregistered T.
            var requestServices = _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
            return (requestServices ?? _serviceProvider).GetService<T>();
        }
    }
}
