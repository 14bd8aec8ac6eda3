namespace TownPortal
{
    // Names read off a door's ZDO for its gate and its hover text.
    internal static class GateNames
    {
        // The owner's name the door carries, or null.
        public static string FromDoor(ZDO door)
        {
            string name = door != null ? door.GetString("owner_name", "") : "";
            return string.IsNullOrEmpty(name) ? null : name;
        }

        // The door's name as its pin reads it, "<name>'s town portal", or null.
        public static string PinName(ZDO door)
        {
            string name = door != null ? door.GetString("pinName", "") : "";
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }
}
