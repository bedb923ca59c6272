// Stand-in for the Jotunn mod library: ConfigurationManagerAttributes (global namespace; tags on config entries).
public partial class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
