using System.ComponentModel;

namespace SydeRen
{
    /// <summary>
    /// Platform type.
    /// </summary>
    public enum PlatformType
    {
        /// <summary>
        /// Power Wave
        /// </summary>
        [DescriptionAttribute("Power Wave")]
        PowerWave,

        /// <summary>
        /// Flextec
        /// </summary>
        [DescriptionAttribute("Flextec")]
        Flextec,

        /// <summary>
        /// Lite
        /// </summary>
        [DescriptionAttribute("Lite")]
        Lite,

        /// <summary>
        /// Delfino
        /// </summary>
        [DescriptionAttribute("Delfino")]
        Delfino,

        /// <summary>
        /// PowerTec
        /// </summary>
        [DescriptionAttribute("PowerTec")]
        PowerTec,

        /// <summary>
        /// Undefined platform
        /// </summary>
        [DescriptionAttribute("Undefined")]
        Undefined = 1001
    }
}
