// Stand-in for the xPilot Mobile companion plugin (the maker's product, never fetched): only an assembly named XpilotMobileCompanion.
namespace XpilotMobileCompanion
{
    public static class Plugin { }
}
