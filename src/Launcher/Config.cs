using System.Configuration;

namespace Launcher
{
    /// <summary>
    /// Ajustes del launcher, leídos de appSettings en Launcher.exe.config.
    /// </summary>
    public class Config
    {
        public string StartFile { get; set; }
        public string SoundPackURL { get; set; }
        public string MusicPackURL { get; set; }

        /// <summary>
        /// Each missing appSettings key comes back as null. Callers read a blank pack URL as not
        /// configured and a null StartFile as the default name.
        /// </summary>
        public static Config GetConfigs()
        {
            var settings = ConfigurationManager.AppSettings;
            return new Config
            {
                StartFile = settings["StartFile"],
                SoundPackURL = settings["SoundPackURL"],
                MusicPackURL = settings["MusicPackURL"],
            };
        }
    }
}
