// Stand-in for the namespace of another difficulty mod that the plug-in imports; it uses no member of it.
namespace UltrapainDifficulty
{
    public static class ModInfo { }
}
