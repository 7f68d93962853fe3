/*
 * Apply reloads the INI files and sets keys in the custom INI for each flag that is true. It
 * counts each such flag and saves once at the end. An exception stops the remaining flags, skips
 * the save and is returned as a warning.
 */
namespace SelreRio.Core.Services;

public class QoLApplyResult
{
    public string? Warning { get; set; }
    public int AppliedCount { get; set; }
}

/// <summary>
/// Writes the quality-of-life toggles that are on into Fallout76Custom.ini (and the Prefs INI for
/// the present interval).
/// </summary>
public class QoLManager
{
    private readonly IniManager _iniManager;

    public QoLManager(IniManager iniManager)
    {
        _iniManager = iniManager;
    }

    public QoLApplyResult Apply(bool borderlessWindow, bool disableIntro, bool disableBattleNetWelcome,
        bool skipAllIntroMovies, bool unlockFpsUncap, bool disableVsync, bool sescRestorer)
    {
        var result = new QoLApplyResult();
        try
        {
            // Reloads so the keys below are set on the files' current contents.
            _iniManager.Reload();
            var ini = _iniManager.CustomIni;
            if (borderlessWindow)
            {
                ini.SetValue("Display", "bBorderless", "1");
                ini.SetValue("Display", "bFull Screen", "0");
                result.AppliedCount++;
            }
            if (disableIntro)
            {
                ini.SetValue("General", "sIntroSequence", "");
                result.AppliedCount++;
            }
            if (disableBattleNetWelcome)
            {
                ini.SetValue("General", "bShowBattleNetWelcome", "0");
                result.AppliedCount++;
            }
            if (skipAllIntroMovies)
            {
                // Sets the same key as disableIntro; with both flags on, that key counts twice.
                ini.SetValue("General", "sIntroSequence", "");
                ini.SetValue("General", "uMainMenuMusicAttenuateSeconds", "0");
                result.AppliedCount++;
            }
            if (unlockFpsUncap)
            {
                ini.SetValue("Display", "iFPSClamp", "0");
                result.AppliedCount++;
            }
            if (disableVsync)
            {
                // Goes through IniManager.ApplyFpsUncap rather than setting a key here.
                _iniManager.ApplyFpsUncap(true);
                result.AppliedCount++;
            }
            if (sescRestorer)
            {
                // Restores the vanilla start by dropping any starting console command.
                ini.GetOrCreateSection("General").KeyValues.Remove("sStartingConsoleCommand");
                result.AppliedCount++;
            }
            _iniManager.SaveAll();
        }
        catch (Exception ex)
        {
            // AppliedCount still counts the flags handled before the exception, although nothing
            // was saved.
            result.Warning = ex.Message;
        }
        return result;
    }
}
