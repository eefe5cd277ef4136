using Service.Configuration.Enums;

namespace Service.Configuration
{
    /// <summary>
    /// The kiosk's settings store, handed in by the kiosk.
    /// </summary>
    public interface IConfigurationService
    {
        string GetValue(SettingNames setting);
        T GetValue<T>(SettingNames setting, T defaultValue);
        void SaveToDB(SettingNames setting, string value, bool encrypted, bool system);
        void SetValue(SettingNames setting, string value);
    }
}
