using TELVEVIO.InfoPlatform.Core;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadCreatesPlugInItemConfigurationAndVendors()
        {
            TestHost.Start();
            Assert.NotNull(Item.GetInstance("System.Applications.ControlFLASH Plus"));
            Assert.Equal("10", TestHost.Run("get MyEnterprise.Configuration.NetworkLatency"));
            Assert.Equal("Fenlevio", TestHost.Run("get Vendors.1"));
            Assert.NotNull(Item.GetInstance("MyEnterprise.Templates"));
        }
    }
}
