/*
 * Supplies the file names and default settings for IxtanoConfig. The defaults are used, and
 * written to the configs directory, only when neither configuration file exists.
 */
using Clients.Ixtano.Models;

namespace Plugin.Ixtano.App.Helpers.Config
{
    internal sealed class IxtanoConfigLoader : BaseConfigLoader<IxtanoConfig>
    {
        protected override string BaseConfigFileName => "base.ixtano_config.xml";

        protected override string ConfigFileName => "ixtano_config.xml";

        public override IxtanoConfig GetDefaultConfig()
        {
            return new IxtanoConfig
            {
                OrganizationToken = "_",
                OrganizationUrl = "https://branch.restaurant-chain.example",
                MenuToken = "_",
                MenuUrl = "https://delivery.restaurant-chain.example"
            };
        }
    }
}
