namespace TownPortal
{
    // Opens a town portal from the open key, or from LT + R3 on a pad, while the tome is carried.
    internal static class Hotkey
    {
        public static void Poll()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Plugin.OpenKey == null)
            {
                return;
            }
            // R3 is the pad's crouch button, so the chord is LT held while crouch goes down.
            bool chord = ZInput.instance != null && ZInput.GetButton("JoyLTrigger") && ZInput.GetButtonDown("JoyCrouch");
            if (!Plugin.OpenKey.Value.IsDown() && !chord)
            {
                return;
            }
            if (!PortalService.HasTome(player))
            {
                Net.Refuse("The Tome of Town Portal has to be in your inventory.");
                return;
            }
            // A tome recognised by its name or text is marked first, so the checks after the
            // spawn point lookup find it the same way.
            PortalService.RepairTomes(player);
            Net.RequestOpen();
        }
    }
}
