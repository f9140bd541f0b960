// Stand-in for I2 Localization: the plugins import its namespace I2.Loc but call none of its members.
namespace I2.Loc
{
    public static class LocalizationManager
    {
    }
}
