// Stand-in for the maker's Gemstone.Configuration library, which is not served: only the members this
// program calls, written from its callers. Settings are defined by category, bound from the INI file
// beside the program and the command line, and saved back to that INI file.
using System.Dynamic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Gemstone.Configuration;

/// <summary>
/// Defines how a settings store is used.
/// </summary>
public enum ConfigurationOperation
{
    /// <summary>
    /// The store is not used.
    /// </summary>
    Disabled,

    /// <summary>
    /// The store is read and written.
    /// </summary>
    ReadWrite
}

/// <summary>
/// Marks a class that defines its settings within a <see cref="Settings"/> category.
/// </summary>
public interface IDefineSettings
{
}

/// <summary>
/// Categorized settings, each defined with a default value and a description.
/// </summary>
public class Settings
{
    private readonly Dictionary<string, SettingsSection> m_sections = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets or sets how the INI file is used.
    /// </summary>
    public ConfigurationOperation INIFile { get; init; }

    /// <summary>
    /// Gets or sets how SQLite storage is used; only <see cref="ConfigurationOperation.Disabled"/> is supported.
    /// </summary>
    public ConfigurationOperation SQLite { get; init; }

    /// <summary>
    /// Gets or sets the path of the INI file, by default beside the program and named after it.
    /// </summary>
    public string INIFilePath { get; init; } = Path.Combine(AppContext.BaseDirectory, $"{Assembly.GetEntryAssembly()?.GetName().Name}.ini");

    /// <summary>
    /// Gets the section of a category: assigning a member a (default, description) tuple defines a setting,
    /// reading a member gives its bound value, else its default.
    /// </summary>
    public dynamic this[string category] => m_sections.TryGetValue(category, out SettingsSection? section) ? section : m_sections[category] = new SettingsSection(category);

    /// <summary>
    /// Gets the command-line switch mappings, <c>--Name</c> to <c>Category:Name</c>, for every defined setting.
    /// </summary>
    public Dictionary<string, string> SwitchMappings => m_sections.Values
        .SelectMany(section => section.Definitions.Keys.Select(name => (name, section.Category)))
        .ToDictionary(item => $"--{item.name}", item => $"{item.Category}:{item.name}", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Binds every defined setting to its value in <paramref name="configuration"/>, where one is given.
    /// </summary>
    public void Bind(IConfiguration configuration)
    {
        foreach (SettingsSection section in m_sections.Values)
            section.Bind(configuration.GetSection(section.Category));
    }

    /// <summary>
    /// Writes every defined setting, with its description, to the INI file: the value the file already held,
    /// else the default; with <paramref name="saveBoundValues"/>, a bound value goes before both.
    /// </summary>
    /// <param name="forceSave">Writes the file even when it already holds every setting.</param>
    /// <param name="saveBoundValues">Writes the bound values, command-line ones included, over the file's own.</param>
    public void Save(bool forceSave, bool saveBoundValues)
    {
        if (INIFile != ConfigurationOperation.ReadWrite)
            return;

        IConfiguration file = new ConfigurationBuilder().AddIniFile(INIFilePath, optional: true).Build();
        StringBuilder ini = new();
        bool complete = true;

        foreach (SettingsSection section in m_sections.Values)
        {
            ini.AppendLine($"[{section.Category}]");

            foreach ((string name, Setting setting) in section.Definitions)
            {
                string? value = file[$"{section.Category}:{name}"];
                complete &= value is not null;

                if (saveBoundValues && setting.Value is not null)
                    value = Convert.ToString(setting.Value, CultureInfo.InvariantCulture);

                value ??= Convert.ToString(setting.Default, CultureInfo.InvariantCulture);

                ini.AppendLine($"; {setting.Description}");
                ini.AppendLine($"{name}={value}");
                ini.AppendLine();
            }
        }

        if (forceSave || !complete)
            File.WriteAllText(INIFilePath, ini.ToString());
    }
}

/// <summary>
/// Extends <see cref="IConfigurationBuilder"/> with the settings sources.
/// </summary>
public static class ConfigurationBuilderExtensions
{
    /// <summary>
    /// Adds the INI file of <paramref name="settings"/> as a source, unless it is disabled.
    /// </summary>
    public static IConfigurationBuilder ConfigureGemstoneDefaults(this IConfigurationBuilder builder, Settings settings)
    {
        return settings.INIFile == ConfigurationOperation.Disabled ? builder : builder.AddIniFile(settings.INIFilePath, optional: true, reloadOnChange: false);
    }
}

/// <summary>
/// A defined setting: its default, description and bound value.
/// </summary>
internal sealed record Setting(object Default, string Description)
{
    public object? Value { get; set; }
}

/// <summary>
/// The settings of one category, defined and read as dynamic members.
/// </summary>
internal sealed class SettingsSection(string category) : DynamicObject
{
    public string Category { get; } = category;

    public OrderedDictionary<string, Setting> Definitions { get; } = new(StringComparer.OrdinalIgnoreCase);

    public override bool TrySetMember(SetMemberBinder binder, object? value)
    {
        if (value is not ITuple { Length: 2 } definition || definition[0] is null)
            return false;

        Definitions[binder.Name] = new Setting(definition[0]!, definition[1]?.ToString() ?? "");
        return true;
    }

    public override bool TryGetMember(GetMemberBinder binder, out object? result)
    {
        bool defined = Definitions.TryGetValue(binder.Name, out Setting? setting);
        result = setting?.Value ?? setting?.Default;
        return defined;
    }

    public void Bind(IConfiguration configuration)
    {
        // Values are converted to the type of the setting's default
        foreach ((string name, Setting setting) in Definitions)
            setting.Value = configuration[name] is { } value ? Convert.ChangeType(value, setting.Default.GetType(), CultureInfo.InvariantCulture) : null;
    }
}
