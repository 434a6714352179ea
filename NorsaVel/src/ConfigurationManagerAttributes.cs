namespace NorsaVel.Features
{
    /// <summary>
    /// Settings read by name by BepInEx.ConfigurationManager, if present at runtime.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Null leaves the default. False hides the setting from the manager.
        /// </summary>
        public bool? Browsable;
    }
}
