using System;
using System.Globalization;
using Avalonia.Media;

namespace SelreRio.Core.Services
{
    /// <summary>
    /// View Model containing Pipboy and Quickboy color settings formatted for Avalonia UI.
    /// </summary>
    public class PipboyHudColorModel
    {
        public float PipboyR { get; set; } = 0.1f;
        public float PipboyG { get; set; } = 1.0f;
        public float PipboyB { get; set; } = 0.3f;

        public float QuickboyR { get; set; } = 0.1f;
        public float QuickboyG { get; set; } = 1.0f;
        public float QuickboyB { get; set; } = 0.3f;

        /// <summary>
        /// Avalonia Color representation of the Pipboy colors (normalized from 0.0-1.0 floats).
        /// </summary>
        public Color PipboyColor
        {
            get => IniLivePreviewService.FloatToColor(PipboyR, PipboyG, PipboyB);
            set
            {
                var (r, g, b) = IniLivePreviewService.ColorToFloatTuple(value);
                PipboyR = r;
                PipboyG = g;
                PipboyB = b;
            }
        }

        /// <summary>
        /// Avalonia Color representation of the Quickboy colors (normalized from 0.0-1.0 floats).
        /// </summary>
        public Color QuickboyColor
        {
            get => IniLivePreviewService.FloatToColor(QuickboyR, QuickboyG, QuickboyB);
            set
            {
                var (r, g, b) = IniLivePreviewService.ColorToFloatTuple(value);
                QuickboyR = r;
                QuickboyG = g;
                QuickboyB = b;
            }
        }
    }

    /// <summary>
    /// View Model containing Spotlight color and lighting parameters.
    /// </summary>
    public class SpotlightModel
    {
        public float ColorR { get; set; } = 1.0f;
        public float ColorG { get; set; } = 0.95f;
        public float ColorB { get; set; } = 0.8f;

        public float Radius { get; set; } = 800f;
        public float Intensity { get; set; } = 1.5f;

        /// <summary>
        /// Avalonia Color representation of the Spotlight color (normalized from 0.0-1.0 floats).
        /// </summary>
        public Color SpotlightColor
        {
            get => IniLivePreviewService.FloatToColor(ColorR, ColorG, ColorB);
            set
            {
                var (r, g, b) = IniLivePreviewService.ColorToFloatTuple(value);
                ColorR = r;
                ColorG = g;
                ColorB = b;
            }
        }
    }

    /// <summary>
    /// Handles live reading and writing of graphics and in-game UI overhaul values inside INI definitions,
    /// mapping between standard Bethesda float RGBs (0.0 - 1.0) and Avalonia's integer colors (0 - 255).
    /// </summary>
    public class IniLivePreviewService
    {
        public const string PipboySection = "Pipboy";
        public const string KeyPipboyColorR = "fPipboyEffectColorR";
        public const string KeyPipboyColorG = "fPipboyEffectColorG";
        public const string KeyPipboyColorB = "fPipboyEffectColorB";

        public const string KeyQuickboyColorR = "fQuickboyEffectColorR";
        public const string KeyQuickboyColorG = "fQuickboyEffectColorG";
        public const string KeyQuickboyColorB = "fQuickboyEffectColorB";

        public const string KeySpotlightColorR = "fSpotlightColorR";
        public const string KeySpotlightColorG = "fSpotlightColorG";
        public const string KeySpotlightColorB = "fSpotlightColorB";

        public const string KeySpotlightRadius = "fSpotlightRadius";
        public const string KeySpotlightIntensity = "fSpotlightIntensity";

        /// <summary>
        /// Reads the current Pipboy HUD colors from the custom INI file, or falls back to default standard vault green.
        /// </summary>
        public PipboyHudColorModel ReadPipboyHudSettings(IniManager iniManager)
        {
            var model = new PipboyHudColorModel();
            var doc = iniManager.CustomIni;

            model.PipboyR = ParseFloat(doc.GetValue(PipboySection, KeyPipboyColorR), 0.1f);
            model.PipboyG = ParseFloat(doc.GetValue(PipboySection, KeyPipboyColorG), 1.0f);
            model.PipboyB = ParseFloat(doc.GetValue(PipboySection, KeyPipboyColorB), 0.3f);

            model.QuickboyR = ParseFloat(doc.GetValue(PipboySection, KeyQuickboyColorR), model.PipboyR);
            model.QuickboyG = ParseFloat(doc.GetValue(PipboySection, KeyQuickboyColorG), model.PipboyG);
            model.QuickboyB = ParseFloat(doc.GetValue(PipboySection, KeyQuickboyColorB), model.PipboyB);

            return model;
        }

        /// <summary>
        /// Writes the current Pipboy HUD colors to the custom INI file and saves to disk.
        /// </summary>
        public void WritePipboyHudSettings(IniManager iniManager, PipboyHudColorModel model)
        {
            var doc = iniManager.CustomIni;

            doc.SetValue(PipboySection, KeyPipboyColorR, FormatFloat(model.PipboyR));
            doc.SetValue(PipboySection, KeyPipboyColorG, FormatFloat(model.PipboyG));
            doc.SetValue(PipboySection, KeyPipboyColorB, FormatFloat(model.PipboyB));

            doc.SetValue(PipboySection, KeyQuickboyColorR, FormatFloat(model.QuickboyR));
            doc.SetValue(PipboySection, KeyQuickboyColorG, FormatFloat(model.QuickboyG));
            doc.SetValue(PipboySection, KeyQuickboyColorB, FormatFloat(model.QuickboyB));

            iniManager.SaveAll();
        }

        /// <summary>
        /// Reads the current Spotlight parameters from the custom INI file, or falls back to defaults.
        /// </summary>
        public SpotlightModel ReadSpotlightSettings(IniManager iniManager)
        {
            var model = new SpotlightModel();
            var doc = iniManager.CustomIni;

            model.ColorR = ParseFloat(doc.GetValue(PipboySection, KeySpotlightColorR), 1.0f);
            model.ColorG = ParseFloat(doc.GetValue(PipboySection, KeySpotlightColorG), 0.95f);
            model.ColorB = ParseFloat(doc.GetValue(PipboySection, KeySpotlightColorB), 0.8f);

            model.Radius = ParseFloat(doc.GetValue(PipboySection, KeySpotlightRadius), 800f);
            model.Intensity = ParseFloat(doc.GetValue(PipboySection, KeySpotlightIntensity), 1.5f);

            return model;
        }

        /// <summary>
        /// Writes the current Spotlight parameters to the custom INI file and saves to disk.
        /// </summary>
        public void WriteSpotlightSettings(IniManager iniManager, SpotlightModel model)
        {
            var doc = iniManager.CustomIni;

            doc.SetValue(PipboySection, KeySpotlightColorR, FormatFloat(model.ColorR));
            doc.SetValue(PipboySection, KeySpotlightColorG, FormatFloat(model.ColorG));
            doc.SetValue(PipboySection, KeySpotlightColorB, FormatFloat(model.ColorB));

            doc.SetValue(PipboySection, KeySpotlightRadius, FormatFloat(model.Radius));
            doc.SetValue(PipboySection, KeySpotlightIntensity, FormatFloat(model.Intensity));

            iniManager.SaveAll();
        }

        /// <summary>
        /// Converts normalized floating-point (0.0 - 1.0) RGB components to an Avalonia integer Color.
        /// </summary>
        public static Color FloatToColor(float r, float g, float b, float a = 1.0f)
        {
            byte rByte = ToByteComponent(r);
            byte gByte = ToByteComponent(g);
            byte bByte = ToByteComponent(b);
            byte aByte = ToByteComponent(a);
            return Color.FromArgb(aByte, rByte, gByte, bByte);
        }

        /// <summary>
        /// Rounds and clamps floating-point representation or 0-255 range to a valid 8-bit integer component.
        /// </summary>
        public static byte ToByteComponent(float val)
        {
            if (float.IsNaN(val) || float.IsInfinity(val)) return 0;
            if (val <= 0) return 0;
            if (val <= 1.0f)
            {
                // Normalized float 0.0 - 1.0
                return (byte)Math.Clamp((int)Math.Round(val * 255.0f), 0, 255);
            }
            else
            {
                // Already stored as 0.0 - 255.0 integer range
                return (byte)Math.Clamp((int)Math.Round(val), 0, 255);
            }
        }

        /// <summary>
        /// Converts an Avalonia integer Color to normalized floating-point (0.0 - 1.0) RGB components.
        /// </summary>
        public static (float R, float G, float B) ColorToFloatTuple(Color color)
        {
            float r = color.R / 255.0f;
            float g = color.G / 255.0f;
            float b = color.B / 255.0f;
            return (r, g, b);
        }

        /// <summary>
        /// Formats an Avalonia Color as an HTML hex color code string (e.g. "#33FF00").
        /// </summary>
        public static string ColorToHex(Color color, bool includeAlpha = false)
        {
            if (includeAlpha)
                return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Parses an HTML hex color code string (e.g. "#33FF00" or "#FF33FF00") into an Avalonia Color.
        /// </summary>
        public static Color HexToColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return Colors.Green;
            string cleanHex = hex.TrimStart('#');
            if (cleanHex.Length == 6)
            {
                if (byte.TryParse(cleanHex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
                    byte.TryParse(cleanHex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
                    byte.TryParse(cleanHex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                {
                    return Color.FromRgb(r, g, b);
                }
            }
            else if (cleanHex.Length == 8)
            {
                if (byte.TryParse(cleanHex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte a) &&
                    byte.TryParse(cleanHex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r) &&
                    byte.TryParse(cleanHex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g) &&
                    byte.TryParse(cleanHex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                {
                    return Color.FromArgb(a, r, g, b);
                }
            }
            return Colors.Green;
        }

        /// <summary>
        /// Returns the normalized RGB components of a predefined color preset.
        /// </summary>
        public static (float R, float G, float B) GetPresetRgb(ColorPreset preset)
        {
            return preset switch
            {
                ColorPreset.ClassicGreen => (0.1f, 1.0f, 0.3f),
                ColorPreset.PipBoyAmber => (1.0f, 0.75f, 0.1f),
                ColorPreset.VaultBlue => (0.0f, 0.6f, 1.0f),
                ColorPreset.SynthWhite => (0.95f, 0.95f, 1.0f),
                ColorPreset.BloodRed => (1.0f, 0.1f, 0.1f),
                _ => (0.1f, 1.0f, 0.3f)
            };
        }

        /// <summary>
        /// Returns an Avalonia Color for a preset.
        /// </summary>
        public static Color GetPresetColor(ColorPreset preset)
        {
            var (r, g, b) = GetPresetRgb(preset);
            return FloatToColor(r, g, b);
        }

        private static float ParseFloat(string? input, float defaultValue)
        {
            if (string.IsNullOrWhiteSpace(input)) return defaultValue;
            if (float.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out float val))
            {
                return val;
            }
            return defaultValue;
        }

        private static string FormatFloat(float val)
        {
            return val.ToString("F4", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns circle diameter, opacity, and glow opacity for spotlight preview visualization.
        /// </summary>
        /// <param name="radius">Spotlight radius (100 - 3000)</param>
        /// <param name="intensity">Spotlight intensity (0.1 - 5.0)</param>
        /// <param name="baseCanvasSize">Canvas size pixels</param>
        /// <returns>Tuple containing circle diameter, opacity, and glow opacity</returns>
        public static (double Diameter, double Opacity, double GlowOpacity) CalculateSpotlightVisuals(float radius, float intensity, double baseCanvasSize = 300.0)
        {
            float clampedRadius = Math.Clamp(radius, 100f, 3000f);
            float clampedIntensity = Math.Clamp(intensity, 0.1f, 5.0f);
            
            // Linear scale from 40px (r=100) to 260px (r=3000)
            double diameter = 40.0 + (clampedRadius - 100.0) / 2900.0 * 220.0;
            
            // Linear opacity from about 0.2 (i=0.1) to 1.0 (i=5.0)
            double opacity = Math.Clamp(0.2 + clampedIntensity / 5.0 * 0.8, 0.1, 1.0);
            
            // Linear glow from 0.3 to 0.8
            double glowOpacity = Math.Clamp(0.3 + clampedIntensity * 0.1, 0.2, 0.9);
            
            return (diameter, opacity, glowOpacity);
        }
    }
}
