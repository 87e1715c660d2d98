using System.IO;
using System.Web.Script.Serialization;

namespace TalleNo.FrontPlugin
{
    /// <summary>
    /// Настройки плагина из TalleNo.FrontPlugin.settings.json рядом со сборкой плагина.
    /// Нет файла — значения по умолчанию: пустой ApiBaseUrl, то есть без отправки.
    /// </summary>
    internal sealed class PluginSettings
    {
        private const string FileName = "TalleNo.FrontPlugin.settings.json";

        public string? ApiBaseUrl { get; set; }
        public int PushIntervalSeconds { get; set; } = 30;

        public static PluginSettings Load()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(PluginSettings).Assembly.Location) ?? ".", FileName);
            if (!File.Exists(path)) return new PluginSettings();

            return new JavaScriptSerializer().Deserialize<PluginSettings>(File.ReadAllText(path)) ?? new PluginSettings();
        }
    }
}
