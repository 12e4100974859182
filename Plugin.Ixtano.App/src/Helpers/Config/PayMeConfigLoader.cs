/*
 * Reads PayMeConfig from payme_config.xml, falling back to base.payme_config.xml and then to
 * PayMeConfig.Default in the shared loader order.
 */
using Clients.PayMe.Models;

namespace Plugin.Ixtano.App.Helpers.Config
{
    internal sealed class PayMeConfigLoader : BaseConfigLoader<PayMeConfig>
    {
        protected override string BaseConfigFileName => "base.payme_config.xml";

        protected override string ConfigFileName => "payme_config.xml";

        public override PayMeConfig GetDefaultConfig()
        {
            return PayMeConfig.Default;
        }
    }
}
