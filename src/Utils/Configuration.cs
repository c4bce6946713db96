using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;

namespace RensaTo.Utils
{
    /// <summary>
    /// Settings kept in an XML file, one element per setting under an element named after the
    /// type that owns it: &lt;Configuration&gt;&lt;MainWindow&gt;&lt;AutoConnect&gt;true&lt;/AutoConnect&gt;...
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// The folder the application keeps its settings in.
        /// </summary>
        public static string ConfigStoragePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RensaTo");

        private readonly string _path;
        private readonly XDocument _document;

        public Configuration(string path)
        {
            _path = path;
            try
            {
                _document = File.Exists(path) ? XDocument.Load(path) : null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Configuration: '{path}' could not be read, starting empty: {ex.Message}");
            }
            if (_document?.Root == null)
                _document = new XDocument(new XElement("Configuration"));
        }

        /// <summary>
        /// The stored value, or defaultValue when the setting is missing or unreadable.
        /// </summary>
        public T ReadElement<T>(string name, T defaultValue, Type owner)
        {
            XElement element = _document.Root.Element(owner.Name)?.Element(name);
            if (element == null)
                return defaultValue;
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(element.Value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Stores the value; with save set the file is written at once.
        /// </summary>
        public void WriteElement<T>(string name, T value, bool save, Type owner)
        {
            XElement section = _document.Root.Element(owner.Name);
            if (section == null)
            {
                section = new XElement(owner.Name);
                _document.Root.Add(section);
            }
            section.SetElementValue(name, TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value));
            if (save)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                _document.Save(_path);
            }
        }
    }
}
