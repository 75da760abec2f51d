using System;
using System.Reflection;

namespace ZenteNex
{
    /// <summary>
    /// 版本信息辅助类（自动获取程序集版本号）
    /// </summary>
    public static class AppVersionHelper
    {
        /// <summary>
        /// 获取主程序的版本号
        /// </summary>
        public static string GetVersion()
        {
            Assembly? assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return assembly.GetName().Version?.ToString() ?? "1.0.0.0";
        }

        /// <summary>
        /// 获取程序集的信息版本号（完整版本信息，包括构建号）
        /// </summary>
        public static string GetInformationalVersion()
        {
            Assembly? assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // Delegates to GetVersion when the attribute is absent, so the result is either the
            // informational text, which may carry a suffix such as 2.3.1+build, or the plain
            // four-part number.
            return attribute?.InformationalVersion ?? GetVersion();
        }

        /// <summary>
        /// 获取产品名称
        /// </summary>
        public static string GetProductName()
        {
            Assembly? assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var attribute = assembly.GetCustomAttribute<AssemblyProductAttribute>();
            return attribute?.Product ?? "VELREVAN UHF tool";
        }

        /// <summary>
        /// 获取公司名称
        /// </summary>
        public static string GetCompanyName()
        {
            Assembly? assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var attribute = assembly.GetCustomAttribute<AssemblyCompanyAttribute>();
            return attribute?.Company ?? "您的公司名称";
        }

        /// <summary>
        /// 获取版权信息
        /// </summary>
        public static string GetCopyright()
        {
            Assembly? assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var attribute = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>();
            // The fallback is built on every call from the local clock's year, so its text changes
            // when the year changes.
            return attribute?.Copyright ?? $"Copyright © {DateTime.Now.Year}";
        }

        /// <summary>
        /// 获取文件描述
        /// </summary>
        public static string GetDescription()
        {
            Assembly? assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var attribute = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
            return attribute?.Description ?? "VELREVAN UHF测试工具软件";
        }
    }
}
