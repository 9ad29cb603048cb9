using System.Configuration;
using DraroTec.ManagementEndpoint.Module.Helper;
using Xunit;

namespace DraroTec.ManagementEndpoint.Tests
{
    public class CimManagerSettingsTests
    {
        [Fact]
        public void UseCIMByDefaultFollowsTheAppSetting()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(CimManager.USE_CIM_BY_DEFAULT);
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            Assert.False(CimManager.UseCIMByDefault());

            config.AppSettings.Settings.Add(CimManager.USE_CIM_BY_DEFAULT, "true");
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            Assert.True(CimManager.UseCIMByDefault());
        }
    }
}
