// Stand-in for BepInEx's Chainloader: loads the plug-ins of BepInEx/plugins under the game folder, as BepInEx does.
namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static void Start(string gameFolder, bool dedicated) { }
    }
}
