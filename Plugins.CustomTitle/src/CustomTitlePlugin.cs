/*
 * Sets up a local rules file and ties a title-tracking switch to global settings. The constructor
 * first writes the embedded default rules to the retriever's rules path if no file is there. It
 * then moves an older rules file from the data directory onto that path, unless the file at that
 * path has already been edited. It reads "CustomTitleEnabled" once at startup and again on every
 * settings change. The service configurator builds one jump list retriever and hands it to the
 * title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver customTitleRetreiver;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly IDisposable appSettingsSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        this.customTitleRetreiver = customTitleRetreiver;

        var settingsSnapshot = appSettings.GetSnapshot();
        // Writing the default first means the move step usually finds that path holding only
        // default content, so an edited file from the data directory then replaces it.
        this.CopyRulesTo(this.customTitleRetreiver.GetLocalRulesFilePath());
        this.RenameRulesTo(Path.Combine(settingsSnapshot.DataDir(), "LocalRules.txt"), this.customTitleRetreiver.GetLocalRulesFilePath());

        UpdateCustomTitleAccordingToSettings(settingsSnapshot);

        // The subscription is kept so Dispose can stop further settings callbacks.
        appSettingsSubscription = appSettings.SafeSubscribe(UpdateCustomTitleAccordingToSettings);
    }

    private void UpdateCustomTitleAccordingToSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        // A missing setting gives null, which GetValueOrDefault turns into false, so tracking
        // stays off until it is set.
        var isEnabled = settingsSnapshot.Get<bool?>("CustomTitleEnabled");
        this.jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
    }

    private void RenameRulesTo(string oldPath, string newPath)
    {
        try
        {
            if (!File.Exists(oldPath))
            {
                return;
            }

            // An old file that still matches the defaults holds no edits, so it is deleted rather
            // than moved.
            if (File.ReadAllText(oldPath) == Resource.LocalRulesFileContent)
            {
                File.Delete(oldPath);
                return;
            }

            if (File.Exists(newPath))
            {
                // A file at the new path that differs from the defaults holds edits, so the old
                // file is left alone and nothing is overwritten.
                if (File.ReadAllText(newPath) != Resource.LocalRulesFileContent)
                {
                    return;
                }

                File.Delete(newPath);
            }

            EnsureDirectory(newPath);
            File.Move(oldPath, newPath);
        }
        catch (Exception ex)
        {
            // File errors are logged and swallowed so that constructing the plugin still goes on.
            ApplicationLog.WriteError(ex);
        }
    }

    private void CopyRulesTo(string rulesPath)
    {
        try
        {
            if (File.Exists(rulesPath))
            {
                return;
            }

            EnsureDirectory(rulesPath);

            // The file is only created here and never overwritten, because the check above returns
            // early when the path exists.
            File.WriteAllText(rulesPath, Resource.LocalRulesFileContent);
            ApplicationLog.WriteInfo("Copied custom rules to '{0}'", rulesPath);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void EnsureDirectory(string filePath)
    {
        var directory = System.IO.Path.GetDirectoryName(filePath);
        if (directory != null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public void Dispose()
    {
        this.appSettingsSubscription.Dispose();
        this.customTitleRetreiver.Dispose();
    }
}

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // This one instance is registered and also passed to the title retriever, so both share
        // the same enabled state.
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        services.AddSingleton(jumpListRecentFileRetriever);
        var documentRetriever = new CustomTitleRetreiver(
            this.pluginContext.AssemblyDir,
            this.pluginContext.ContentDir,
            jumpListRecentFileRetriever);
        services.AddSingleton<IDocumentRetreiver>(documentRetriever);
        // Registering the same object under the interface and under its concrete type makes both
        // lookups resolve to one instance.
        services.AddSingleton(documentRetriever);
    }
}
