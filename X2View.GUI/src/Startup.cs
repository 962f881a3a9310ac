/*
 * Entry point: clears a corrupted user settings file, picks the UI culture from the saved language
 * setting, then hands the arguments to an InstanceManager that allows only one instance.
 */
using System;
using System.Linq;
using System.Threading;
using X2View.GUI.Properties;
using X2View.GUI.ViewModels;

namespace X2View.GUI
{
    public static class Startup
    {
        [STAThread]
        private static void Main(string[] args)
        {
            SettingsViewModel.DeleteCorruptedUserConfigFile();
            SetLanguage();
            var instanceManager = new InstanceManager(false);
            instanceManager.Run(args);
        }

        private static void SetLanguage()
        {
            string culture;
            // Languages maps setting keys to culture names. An unknown setting falls back to the
            // entry whose culture matches the current UI culture, else to the first entry; the
            // choice goes into Settings but is not saved here.
            if (!SettingsViewModel.Languages.TryGetValue(Settings.Default.Language, out culture))
            {
                var matchingCultures = SettingsViewModel.Languages.Where(x => x.Value == Thread.CurrentThread.CurrentUICulture.Name).ToList();
                if (matchingCultures.Any())
                {
                    Settings.Default.Language = matchingCultures.First().Key;
                }
                else
                {
                    Settings.Default.Language = SettingsViewModel.Languages.First().Key;
                }
            }
            
            // An invalid culture name is ignored, and the thread keeps its existing UI culture.
            try
            {
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(SettingsViewModel.Languages[Settings.Default.Language]);
            }
            catch (Exception)
            {
            }
        }
    }
}
