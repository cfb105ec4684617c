/*
 * Lazily creates one shared Settings over DBUserSettings.txt in the per-user data folder, or in
 * the registry install path when dev rights are set.
 */
namespace DBUtil
{
    public class UserSettings
    {
        private static UserSettings _userSettings;
        private readonly Settings _settings;

        private UserSettings()
        {
            _settings = new Settings(Util.UserApplicationPath + @"\DBUserSettings.txt");
        }

        public static Settings Settings
        {
            get { return _userSettings == null ? (_userSettings = new UserSettings())._settings : _userSettings._settings; }
        }
    }
}
