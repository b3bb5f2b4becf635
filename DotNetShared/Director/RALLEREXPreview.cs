namespace ZenriVel.DotNetShared.Director;

public static class RALLEREXPreview
{
    /// <summary>
    /// How an emulated controller shows its effects.
    /// </summary>
    public static class EnableEmulator
    {
        /// <summary>A shimmering DMX circuit comes on again this many ms into its cycle (the cycle length), as the live DMX output.</summary>
        public const uint DMX_CIRCUIT_FADE_ON_MILLISECONDS = 60;

        /// <summary>A shimmering DMX circuit goes off this many ms into its cycle.</summary>
        public const uint DMX_CIRCUIT_FADE_OFF_MILLISECONDS = 30;
    }
}
