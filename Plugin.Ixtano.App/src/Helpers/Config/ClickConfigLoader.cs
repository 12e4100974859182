/*
 * Reads ClickConfig from click_config.xml, falling back to base.click_config.xml and then to
 * ClickConfig.Default in the shared loader order.
 */
using Clients.Click.Models;

namespace Plugin.Ixtano.App.Helpers.Config
{
    internal sealed class ClickConfigLoader : BaseConfigLoader<ClickConfig>
    {
        protected override string BaseConfigFileName => "base.click_config.xml";

        protected override string ConfigFileName => "click_config.xml";

        public override ClickConfig GetDefaultConfig()
        {
            return ClickConfig.Default;
        }
    }
}
