/*
 * Holds optional display hints for one setting. Each field is nullable or a reference type, so an
 * unset hint can be told apart from one set to false or zero.
 */
namespace PortalTweaks.Configuration
{
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string Category;
        public bool? DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
    }
}
