/*
 * Random.Next excludes its upper bound, so the result runs from 30 to 60 inclusive.
 */
using System;

namespace RALVAVEX.Cache
{
    public static class RedisTimeHelper
    {
        /// <summary>
        /// 30到60分钟之间的随机缓存时间，避免缓存同时失效
        /// </summary>
        public static int Random30_60Min => Random.Shared.Next(30, 61);
    }
}
