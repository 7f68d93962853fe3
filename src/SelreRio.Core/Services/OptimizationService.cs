/*
 * Applies game tweaks through the shared IniManager. Each public method either delegates to an
 * IniManager preset or writes keys into its CustomIni document, then calls SaveAll, so every
 * change is saved as soon as it is made. ApplyQoLFixes and ApplyUltraFpsPreset combine these
 * steps, and ApplySelreRioProPreset overlays a bundled INI file key by key.
 */
using System;
using System.IO;
using SelreRio.Core.Models;

namespace SelreRio.Core.Services;

public class OptimizationService
{
    private readonly IniManager _iniManager;

    public OptimizationService(IniManager iniManager)
    {
        _iniManager = iniManager;
    }

    public void ApplyPreset(string presetName)
    {
        _iniManager.ApplyPerformancePreset(presetName);
        _iniManager.SaveAll();
    }

    public void SetFov(float fov)
    {
        _iniManager.ApplyFovPreset(fov);
        _iniManager.SaveAll();
    }

    /// <summary>
    /// Skipping clears sIntroSequence and sets uMainMenuMusicAttenuateSeconds to 0. Turning the
    /// intro back on restores the sequence but leaves the attenuation key at its current value.
    /// </summary>
    public void SetSkipIntro(bool skipIntro)
    {
        var doc = _iniManager.CustomIni;
        if (skipIntro)
        {
            doc.SetValue("General", "sIntroSequence", "");
            doc.SetValue("General", "uMainMenuMusicAttenuateSeconds", "0");
        }
        else
        {
            doc.SetValue("General", "sIntroSequence", "BGS_LOGO.bk2, FalloutIntro.bk2");
        }
        _iniManager.SaveAll();
    }

    public void SetDisableMouseAccel(bool disableAccel)
    {
        var doc = _iniManager.CustomIni;
        doc.SetValue("Controls", "bMouseAcceleration", disableAccel ? "0" : "1");
        // fPitchSpeed follows the flag: 0.0000 when acceleration is disabled and 0.0020 otherwise.
        doc.SetValue("Controls", "fPitchSpeed", disableAccel ? "0.0000" : "0.0020");
        _iniManager.SaveAll();
    }

    public void SetMotionBlur(bool enableMotionBlur)
    {
        _iniManager.CustomIni.SetValue("ImageSpace", "bMBEnable", enableMotionBlur ? "1" : "0");
        _iniManager.SaveAll();
    }

    /// <summary>
    /// Each setter saves on its own, so this writes the files four times, and a failure partway
    /// leaves the earlier changes already saved.
    /// </summary>
    public void ApplyQoLFixes()
    {
        SetSkipIntro(true);
        SetDisableMouseAccel(true);
        SetFov(100.0f);
        SetMotionBlur(false);
    }

    public void ApplyUltraFpsPreset()
    {
        ApplyPreset("Low");

        // Remove F76 engine frame rate cap.
        _iniManager.ApplyFpsUncap(true);

        // ApplyPreset has already saved once, and this second save persists the uncap on top of
        // the Low preset.
        _iniManager.SaveAll();
    }

    public void ApplySelreRioProPreset()
    {
        // Reads the bundled Resources/SelreRioPro.ini, overlays every key into
        // the working copy (CustomIni) and saves.
        try
        {
            string iniPath = Path.Combine(AppContext.BaseDirectory, "Resources", "SelreRioPro.ini");
            if (!File.Exists(iniPath))
            {
                // A missing bundled file returns silently, with nothing changed or saved.
                return;
            }

            string[] lines = File.ReadAllLines(iniPath);
            string currentSection = "";
            var doc = _iniManager.CustomIni;

            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                {
                    continue;
                }

                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2);
                }
                else
                {
                    // Splitting at the first = lets a value contain =. A line with no =, an empty
                    // key, or a key before any [section] is skipped. For example, fFoo = 1.5 under
                    // [Display] sets Display/fFoo to 1.5.
                    int eqIndex = trimmed.IndexOf('=');
                    if (eqIndex > 0 && !string.IsNullOrEmpty(currentSection))
                    {
                        string key = trimmed.Substring(0, eqIndex).Trim();
                        string value = trimmed.Substring(eqIndex + 1).Trim();
                        doc.SetValue(currentSection, key, value);
                    }
                }
            }

            _iniManager.SaveAll();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to apply pro preset: " + ex.Message);
            // The error is printed and rethrown. Keys already set in CustomIni before the failure
            // stay in memory unsaved.
            throw;
        }
    }
}
