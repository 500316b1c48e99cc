using System.ComponentModel;

namespace Continua.Modules.Builds.EventHandlers.PlugIns {
    /// <summary>
    /// The key types for a bit bucket server report
    /// </summary>
    public enum BitBucketServerKeyTypes {
        /// <summary>
        /// Unique to this build
        /// </summary>
        [Description("Unique to this build")]
        PerBuild,
        /// <summary>
        /// Unique to the configuration
        /// </summary>
        [Description("Unique to the configuration")]
        PerConfiguration,
        /// <summary>
        /// Unique to the project
        /// </summary>
        [Description("Unique to the project")]
        PerProject,
        /// <summary>
        /// Custom key
        /// </summary>
        [Description("Custom key")]
        Custom
    }
}
