/*
 * Reads an enable flag from global settings into the jump-list retriever and sets up the rules
 * file at the custom-title retriever's local path. The constructor subscribes to settings changes
 * and also applies the current snapshot once, because the subscription alone does not deliver the
 * present value. It then moves a rules file from the data directory to the local path, and
 * afterwards writes the default resource text there if that path still has no file. File failures
 * are logged rather than thrown. Dispose ends the settings subscription and disposes the title
 * retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _settingsSubscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;
        _settingsSubscription = appSettings.SafeSubscribe(HandleSettingsUpdateRequested);
        var settings = appSettings.GetSnapshot();
        HandleSettingsUpdateRequested(settings);
        // Migration runs before the default is written, so a moved rules file is never displaced
        // by the default text.
        MigrateLocalRules(Path.Combine(settings.DataDir(), "rules.txt"), _customTitleRetreiver.GetLocalRulesFilePath());
        WriteLocalResourceOnMissing(_customTitleRetreiver.GetLocalRulesFilePath());
    }

    private void HandleSettingsUpdateRequested(IGlobalAppSettingsSnapshot settings)
    {
        // A missing or null "isEnabled" value counts as disabled.
        bool isEnabled = settings.Get<bool?>("isEnabled") ?? false;
        _jumpListRecentFileRetriever.SetIsEnabled(isEnabled);
    }

    private void MigrateLocalRules(string fileOld, string fileNew)
    {
        try
        {
            if (!File.Exists(fileOld))
            {
                return;
            }

            // An old file whose text equals the default resource holds no edits, so it is deleted
            // instead of moved.
            if (File.ReadAllText(fileOld) == Resource.Description)
            {
                File.Delete(fileOld);
                return;
            }

            // An existing new file is replaced only while it still holds the default text;
            // otherwise both files stay as they are.
            if (File.Exists(fileNew))
            {
                if (File.ReadAllText(fileNew) == Resource.Description)
                {
                    File.Delete(fileNew);
                    File.Move(fileOld, fileNew);
                }
            }
            else
            {
                EnsureDirectoryForFile(fileNew);
                File.Move(fileOld, fileNew);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private void WriteLocalResourceOnMissing(string fileNewPath)
    {
        try
        {
            if (!File.Exists(fileNewPath))
            {
                EnsureDirectoryForFile(fileNewPath);
                File.WriteAllText(fileNewPath, Resource.Description);
                ApplicationLog.WriteInfo("Wrote resource default {0}", fileNewPath);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }
    
    private static void EnsureDirectoryForFile(string filePath)
    {
        // GetDirectoryName yields null for a root path, in which case nothing is created.
        string? directory = Path.GetDirectoryName(filePath);
        if (directory is not null && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public void Dispose()
    {
        _settingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
