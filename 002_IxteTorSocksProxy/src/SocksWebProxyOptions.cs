/*
 * Settings a relay is created with: whether the periodic idle sweep may remove it, how long it may
 * stay unused, and how often the sweep runs.
 */
using System;

namespace IxteTor.SocksProxy
{
    public class SocksWebProxyOptions
    {
        /// <summary>
        /// 是否启用自动清理
        /// </summary>
        public bool EnableAutoCleanup { get; set; }

        /// <summary>
        /// 代理空闲超时时间
        /// </summary>
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// 清理检查间隔
        /// </summary>
        public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Each read returns a fresh instance, so changing one changes no other.
        /// </summary>
        public static SocksWebProxyOptions Default => new();
    }
}
