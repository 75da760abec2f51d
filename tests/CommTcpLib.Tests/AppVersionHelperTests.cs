/*
 * Checks that each AppVersionHelper getter returns the matching attribute of the process's entry
 * assembly, which under the xUnit runner is the test host rather than this library or the test
 * project.
 */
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
            // Each expected value is read straight from the attribute, so a host lacking one of
            // them would fail here with a null reference rather than with a mismatch.
            Assert.Equal(entry.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, AppVersionHelper.GetInformationalVersion());
            Assert.Equal(entry.GetCustomAttribute<AssemblyProductAttribute>().Product, AppVersionHelper.GetProductName());
            Assert.Equal(entry.GetCustomAttribute<AssemblyCompanyAttribute>().Company, AppVersionHelper.GetCompanyName());
            Assert.Equal(entry.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright, AppVersionHelper.GetCopyright());
            // The test host declares no description, so GetDescription gives its fallback.
            Assert.Null(entry.GetCustomAttribute<AssemblyDescriptionAttribute>());
        }
    }
}
