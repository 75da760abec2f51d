using System.Reflection;
using Xunit;
using ZenteNex;

namespace CommTcpLib.Tests
{
    public class AppVersionHelperTests
    {
        [Fact]
        public void ValuesAreTheEntryAssemblysOwn()
        {
            Assembly entry = Assembly.GetEntryAssembly();

            Assert.Equal(entry.GetName().Version.ToString(), AppVersionHelper.GetVersion());
            Assert.Equal(entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? AppVersionHelper.GetVersion(), AppVersionHelper.GetInformationalVersion());
            Assert.Equal(entry.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "VELREVAN UHF tool", AppVersionHelper.GetProductName());
            Assert.Equal(entry.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "您的公司名称", AppVersionHelper.GetCompanyName());
            Assert.Equal(entry.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? AppVersionHelper.GetCopyright(), AppVersionHelper.GetCopyright());
            Assert.Equal(entry.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "VELREVAN UHF测试工具软件", AppVersionHelper.GetDescription());
        }
    }
}
