namespace UltraSlop
{
    /// <summary>
    /// Raised by SchismChanges only while a Schism spawns its Maurice-style beam, so the beam and
    /// explosion patches can tell that beam from the player's.
    /// </summary>
    public static class SchismMauriceBeamHelper
    {
        public static bool IsSchismFiringBeam;
    }
}
