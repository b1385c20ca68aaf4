// Replacement for the host program's IDEA.Settings.Manager.SettingsManager: reads Settings.xml beside the program.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IDEA.Settings.Manager;

public class SettingsManager
{
    private const string SettingsFileName = "Settings.xml";

    public static SettingsManager Instance { get; } = new();

    /// <summary>
    /// Reads the node from the settings file on every call, so a changed file takes effect at once.
    /// </summary>
    public T GetNode<T>(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, SettingsFileName);
        var node = XDocument.Load(path).Descendants(name).FirstOrDefault()
                   ?? throw new InvalidOperationException($@"Setting ""{name}"" not found in {path}.");

        return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(node.Value.Trim())!;
    }
}
