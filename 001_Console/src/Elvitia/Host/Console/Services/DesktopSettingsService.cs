using Elvitia.Host.Core.Services.Interfaces;
using Elvitia.Protos.V1;
using Google.Protobuf;

namespace Elvitia.Host.Console.Services
{
    /// <summary>
    /// The console host's settings: <c>elvitia-settings.json</c> (protobuf JSON) in the user's home
    /// folder, which is also the root folder of the host's models, runtimes, tools and skills.
    /// </summary>
    public class DesktopSettingsService : ISettingsService
    {
        public const string FileName = "elvitia-settings.json";

        /// <summary>
        /// The lock guards only the swap of the reference. Readers share the same Settings object,
        /// and its fields are not locked.
        /// </summary>
        private readonly object _gate = new();
        private Settings _settings = CreateDefaults();

        public Settings Settings
        {
            get { lock (_gate) return _settings; }
            set
            {
                // Null becomes the defaults, and Normalize fills Host and Model. So after each
                // assignment neither is null.
                var settings = value ?? CreateDefaults();
                Normalize(settings);
                lock (_gate) _settings = settings;
            }
        }

        public string GetRootFolder() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public string SettingsPath => Path.Combine(GetRootFolder(), FileName);

        /// <summary>Reads the file; the first run writes the defaults to it.</summary>
        public async Task LoadAsync()
        {
            if (!File.Exists(SettingsPath))
            {
                Settings = CreateDefaults();
                await SaveAsync();
                return;
            }

            var json = await File.ReadAllTextAsync(SettingsPath);
            // Fields this build does not know are ignored. A malformed file makes LoadAsync throw.
            Settings = new JsonParser(JsonParser.Settings.Default.WithIgnoreUnknownFields(true)).Parse<Settings>(json);
        }

        public async Task SaveAsync()
        {
            // Creates the home folder if it is missing. JsonFormatter.Default leaves out fields at
            // their default value, so a false or zero setting is absent from the file.
            Directory.CreateDirectory(GetRootFolder());
            var json = JsonFormatter.Default.Format(Settings);
            await File.WriteAllTextAsync(SettingsPath, json);
        }

        private static Settings CreateDefaults() => new()
        {
            Host = new HostSettings { Name = Environment.MachineName, OrcUseSSL = true },
            Model = new ModelSettings { Runtime = BackendRuntimes.Auto, AutoFallback = true, AutomaticDownloads = true },
        };

        private static void Normalize(Settings settings)
        {
            settings.Host ??= new HostSettings();
            settings.Model ??= new ModelSettings();
        }
    }
}
