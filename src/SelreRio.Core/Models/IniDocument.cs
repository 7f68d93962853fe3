using System.Text;
using SelreRio.Core.Exceptions;

namespace SelreRio.Core.Models;

/// <summary>
/// Represents a section in an INI document (e.g. [SectionName]).
/// Stores keys, values, and preserves grouped comments/blank lines as header of section.
/// </summary>
public class IniSection
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Dictionary of active key-value configurations.
    /// </summary>
    public Dictionary<string, string> KeyValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raw lines starting with comments (; or #), blank space or other lines without a key that occur
    /// inside this section. All but the blank lines are written back during saves.
    /// </summary>
    public List<string> CommentsAndBlankLines { get; set; } = new();

    public IniSection(string name)
    {
        Name = name;
    }

    public string? GetValue(string key)
    {
        return KeyValues.TryGetValue(key, out var value) ? value : null;
    }

    public void SetValue(string key, string value)
    {
        KeyValues[key] = value;
    }
}

/// <summary>
/// A section-aware INI document parser and serializer.
/// Keeps comments and blank lines in-memory.
/// Supports atomic temp-file writes and .bak creation to protect game configuration files.
/// </summary>
public class IniDocument
{
    /// <summary>
    /// Dictionary of standard sections by name, matched case-insensitively.
    /// </summary>
    public Dictionary<string, IniSection> Sections { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raw lines appearing before any section heading (comments, empty lines and any other text).
    /// </summary>
    public List<string> HeaderComments { get; } = new();

    /// <summary>
    /// Retrieves or creates a section by name.
    /// </summary>
    public IniSection GetOrCreateSection(string sectionName)
    {
        if (!Sections.TryGetValue(sectionName, out var section))
        {
            section = new IniSection(sectionName);
            Sections[sectionName] = section;
        }
        return section;
    }

    /// <summary>
    /// Retrieves a value from a section. Returns null if section or key is missing.
    /// </summary>
    public string? GetValue(string sectionName, string key)
    {
        if (Sections.TryGetValue(sectionName, out var section))
        {
            return section.GetValue(key);
        }
        return null;
    }

    /// <summary>
    /// Sets a value in a section, creating the section if it does not exist.
    /// </summary>
    public void SetValue(string sectionName, string key, string value)
    {
        var section = GetOrCreateSection(sectionName);
        section.SetValue(key, value);
    }

    /// <summary>
    /// Parses an INI file from disk into an in-memory document model.
    /// </summary>
    public static IniDocument Parse(string filePath)
    {
        var doc = new IniDocument();

        if (!File.Exists(filePath))
        {
            // Return empty document if file doesn't exist yet
            return doc;
        }

        try
        {
            var lines = File.ReadAllLines(filePath, Encoding.UTF8);
            IniSection? currentSection = null;
            int lineNumber = 0;

            foreach (var rawLine in lines)
            {
                lineNumber++;
                var trimmed = rawLine.Trim();

                // Empty lines or comments belong to the current context (header or active section)
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                {
                    if (currentSection != null)
                    {
                        currentSection.CommentsAndBlankLines.Add(rawLine);
                    }
                    else
                    {
                        doc.HeaderComments.Add(rawLine);
                    }
                    continue;
                }

                // New Section: [Name]
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    var sectionName = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    if (string.IsNullOrEmpty(sectionName))
                    {
                        throw new IniParseException($"Empty section header found at line {lineNumber} in '{filePath}'", filePath);
                    }
                    currentSection = doc.GetOrCreateSection(sectionName);
                }
                // Key=Value pair
                else if (currentSection != null)
                {
                    var separatorIndex = trimmed.IndexOf('=');
                    if (separatorIndex > 0)
                    {
                        var key = trimmed.Substring(0, separatorIndex).Trim();
                        var value = trimmed.Substring(separatorIndex + 1).Trim();
                        currentSection.SetValue(key, value);
                    }
                    else
                    {
                        currentSection.CommentsAndBlankLines.Add(rawLine);
                    }
                }
                else
                {
                    doc.HeaderComments.Add(rawLine);
                }
            }

            return doc;
        }
        catch (IniParseException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new IniParseException($"Failed to parse INI file at '{filePath}': {ex.Message}", ex, filePath);
        }
    }

    /// <summary>
    /// Serializes the in-memory document back to disk using an atomic write and backup.
    /// </summary>
    public void Save(string filePath)
    {
        SaveAtomic(filePath);
    }

    /// <summary>
    /// Performs an atomic save: writes to a temp file, copies existing original to .bak, 
    /// removes read-only attributes from target, and moves temp file over target.
    /// </summary>
    public void SaveAtomic(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                throw new IniParseException($"Failed to create directory '{dir}' for INI file.", ex, filePath);
            }
        }

        var tempFilePath = $"{filePath}.tmp.{Guid.NewGuid():N}";
        var backupFilePath = $"{filePath}.bak";

        try
        {
            var sb = new StringBuilder();

            // Write header comments
            foreach (var line in HeaderComments)
            {
                sb.AppendLine(line);
            }

            // Write sections
            foreach (var section in Sections)
            {
                sb.AppendLine($"[{section.Key}]");

                // Write section-level comments and keyless lines. Blank lines are left out: the spacer written after
                // each section is read back as one, so keeping them would add a line per save.
                foreach (var commentLine in section.Value.CommentsAndBlankLines.Where(l => !string.IsNullOrWhiteSpace(l)))
                {
                    sb.AppendLine(commentLine);
                }

                // Write active key-values
                foreach (var kv in section.Value.KeyValues)
                {
                    sb.AppendLine($"{kv.Key}={kv.Value}");
                }

                // Add eol spacer for cleanliness
                sb.AppendLine();
            }

            // Write to temp file
            File.WriteAllText(tempFilePath, sb.ToString(), Encoding.UTF8);

            // Create .bak copy of the original file before replacing it
            if (File.Exists(filePath))
            {
                try
                {
                    // Unset read-only attribute on original file before copying/replacing
                    var attr = File.GetAttributes(filePath);
                    if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(filePath, attr & ~FileAttributes.ReadOnly);
                    }
                }
                catch
                {
                }

                try
                {
                    File.Copy(filePath, backupFilePath, true);
                }
                catch
                {
                    // Ignore individual backup failures but do try to write actual file
                }
            }

            // Atomic replacement: move temp file over target
            File.Move(tempFilePath, filePath, true);
        }
        catch (Exception ex)
        {
            // Cleanup temp file on failure
            if (File.Exists(tempFilePath))
            {
                try { File.Delete(tempFilePath); } catch { }
            }
            throw new IniParseException($"Atomic write failed for INI file at '{filePath}'.", ex, filePath);
        }
    }
}
