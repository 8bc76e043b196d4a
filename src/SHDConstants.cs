using HERO_VirtualDrv;


namespace JalmeZa
{
    public class SHDConstants
    {
        /// <summary>
        /// Highest speed value the board accepts, the top of the byte range used in the messages.
        /// </summary>
        public const double C_MAXSPEED = 255; // 12 Argomento di send message
        /// <summary>
        /// Default volumetric calibration value used when no calibration has been set.
        /// </summary>
        public const double C_VOLCAL_DEFAULT = 80;
        /// <summary>
        /// Default volumetric dispensing speed as a percentage, so full speed.
        /// </summary>
        public const double C_VOLSPEED_DEFAULT = 100; //% RIV Velocità di Dispensazione volumetrica
    }
}
