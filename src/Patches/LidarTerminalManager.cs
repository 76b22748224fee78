/*
 * Shop terminals during the LIDAR challenge: a shop that opens is moved onto the viewmodel layer
 * right away, so its screens stay visible through the blackout.
 */
namespace UltraSlop.Patches
{
    public static class LidarTerminalManager
    {
        public static void OnShopOpened(ShopZone shop)
        {
            if (shop == null || !LidarChallengeEffect.IsActive || LidarChallengeEffect.Instance == null) return;
            LidarChallengeEffect.Instance.ConfigureTerminals();
        }
    }
}
