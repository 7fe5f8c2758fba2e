/*
 * Loads an XML configuration file, validates it against an XSD that sits in the same directory
 * under the same base name, and then initializes three settings containers from the parsed
 * document. Load must run first: each public settings getter throws InvalidOperationException
 * until Init has created the document. Failures in loading or validation surface as
 * AppConfigException. XMLConfigScope joins element names into a relative XPath for picking section
 * nodes. XmlConfigValue<T> and the ValueAdapter instances convert setting values between their
 * string form in the file and typed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.Config
{
    /// <summary>
    /// Process-wide singleton reached through Instance. The private constructor leaves the static
    /// field as the only instance.
    /// </summary>
    public class VemConfig
    {
        #region Fields

        /// <summary>
        /// Created during type initialization. The three containers below are built at the same
        /// time with their scope paths, but they are only initialized with a document when Load
        /// calls Init.
        /// </summary>
        private static readonly VemConfig instance = new VemConfig();

        #endregion

        #region Properties

        public static VemConfig Instance { get => instance; }

        /// <summary>Контейнер параметров коллекторов</summary>
        private RalvovelCollectorSettings _collectorSettings = new RalvovelCollectorSettings(
            "configuration",
            "collectorSettings"
            );

        /// <summary>Контейнер настроек счетчиков производительности самосервиса</summary>
        PerfCountersSettings _perfCountersSettings = new PerfCountersSettings(
            "configuration",
            "selfManagement",
            "perfCounters"
            );

        /// <summary>Контейнер параметров менеджера</summary>
        private ManagerSettings _managerSettings = new ManagerSettings(
            "configuration",
            "managerSettings"
            );

        #endregion

        #region Constructors

        private VemConfig()
        { }

        #endregion

        #region Public functions

        /// <summary>
        /// Requires a non-empty path. The schema path comes from the config path, so "vem.xml"
        /// looks for "vem.xsd" in the same directory.
        /// </summary>
        public void Load(string configPath)
        {
            Assert.ArgumentNotNullOrEmpty(configPath, nameof(configPath));
            try
            {
                // Stored before the existence check because Init reads the file through this field
                // and Save writes back to it.
                _configFilePath = configPath;

                // A missing config file raises AppConfigException here. The catch below rethrows
                // it unchanged instead of wrapping it.
                if (File.Exists(_configFilePath) == false)
                {
                    throw new AppConfigException(
                        string.Format(
                            Resources.ConfigFileNotFound,
                            _configFilePath
                            )
                        );
                }

                // If the .xsd file is missing, File.ReadAllText throws an IO exception, which the
                // catch wraps as ConfigInitializationError.
                Init(File.ReadAllText(
                    Path.Combine(
                        Path.GetDirectoryName(_configFilePath),
                        Path.GetFileNameWithoutExtension(_configFilePath) + ".xsd")
                    )
                );
            }
            catch (Exception ex)
            {
                // AppConfigException comes from the missing-file check or from the validation
                // handler. A bare rethrow keeps its message and stack trace.
                if (ex is AppConfigException)
                    throw;
                // Any other failure, such as an IO error or malformed XML, is wrapped with the
                // original exception kept as the inner exception.
                throw new AppConfigException(Resources.ConfigInitializationError, ex);
            }
        }

        /// <summary>
        /// Returns the same container object that was created with the instance. The check only
        /// gates access until a document exists.
        /// </summary>
        public RalvovelCollectorSettings CollectorSettings
        {
            get
            {
                CheckConfigLoaded();
                return _collectorSettings;
            }
        }

        public ManagerSettings ManagerSettings
        {
            get
            {
                CheckConfigLoaded();
                return _managerSettings;
            }
        }

        public PerfCountersSettings PerfCountersSettings
        {
            get
            {
                CheckConfigLoaded();
                return _perfCountersSettings;
            }
        }
        #endregion

        #region Private functions

        /// <summary>
        /// Not guarded by CheckConfigLoaded, so it returns null before Load.
        /// </summary>
        private XmlDocument ConfigDocument
        {
            get =>
                _configDocument;
        }
        #endregion

        #region Utils

        public static class Constants
        {
            /// <summary>
            /// ".*" as a regular expression matches any character sequence, including the empty
            /// string.
            /// </summary>
            public const string RegexAnyString = ".*";
        }

        /// <summary>
        /// The settings getters rely on this guard. A null document means Init has not yet created
        /// one, and the InvalidOperationException carries no message.
        /// </summary>
        private void CheckConfigLoaded()
        {
            if (_configDocument == null)
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Order matters here. The schema is parsed first, then the document is loaded and
        /// validated against it, and only after validation passes are the collector, perf-counter
        /// and manager containers initialized, in that order.
        /// </summary>
        private void Init(string schemaStr)
        {
            // Problems in the schema text itself are reported to the same handler, so a schema
            // error throws AppConfigException before the config file is opened.
            var schema = XmlSchema.Read(
                new XmlTextReader(new StringReader(schemaStr)),
                ConfigValidationOnErrorHandler
                );
            // The reader is disposed once the document is loaded, so the file is not held open
            // while the containers initialize.
            using (var configScheetReader = System.Xml.XmlReader.Create(_configFilePath))
            {
                _configDocument = new XmlDocument();
                // The schema has to be in the document's Schemas set before Validate runs, because
                // Validate checks against that set.
                _configDocument.Schemas.Add(schema);
                _configDocument.Load(configScheetReader);
                // Validate calls the handler for each problem it finds. The first one with Error
                // severity throws and stops Init before any container is initialized.
                _configDocument.Validate(ConfigValidationOnErrorHandler);
            }

            ((IXmlConfigElement)_collectorSettings).Init(_configDocument, _nsmanager);
            ((IXmlConfigElement)_perfCountersSettings).Init(_configDocument, _nsmanager);
            ((IXmlConfigElement)_managerSettings).Init(_configDocument, _nsmanager);
        }

        /// <summary>
        /// Overwrites the file at the loaded path with the current document, written with
        /// indentation. It needs a prior Load because ConfigDocument is unchecked.
        /// </summary>
        private void Save()
        {
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true
            };
            using (var configSheetReader = XmlWriter.Create(_configFilePath, settings))
            {
                ConfigDocument.Save(configSheetReader);
            }
        }
        /// <exception cref="AppConfigException"></exception>
        private static void ConfigValidationOnErrorHandler(object sender, ValidationEventArgs e)
        {
            // Only Error severity throws. Warnings fall to the default branch and are ignored. The
            // throw propagates out of XmlSchema.Read or XmlDocument.Validate to the caller.
            switch (e.Severity)
            {
                case XmlSeverityType.Error:
                    throw new AppConfigException(
                        string.Format(Resources.ConfigvalidationError,
                            e.Message)
                        );
                default:
                    break;
            }
        }
        private XmlNamespaceManager _nsmanager;
        /// <summary>
        /// Set by Load. Init reads the config from this path and Save writes back to it.
        /// </summary>
        private string _configFilePath;
        /// <summary>
        /// Null until Init creates it. CheckConfigLoaded tests for this.
        /// </summary>
        private XmlDocument _configDocument;
        #endregion
    }

    /// <summary>
    /// Класс, описывающий секцию конфигурационного файла, в которой содержится настройка
    /// </summary>
    public class XMLConfigScope
    {
        /// <summary>
        /// Конструктор класса XMLConfigScope
        /// </summary>
        /// <param name="path">Идентификатор уровня секции конфигурационного файла
        /// <remarks>
        /// Командный/дочерние уровни должны быть указаны в том порядке, в котором они встречаются в конфигурационном файле
        /// </remarks>
        /// </param>
        public XMLConfigScope(params string[] path)
        {
            // Keeps the array reference as given. If a caller passes an existing array and later
            // changes it, the scope path changes too.
            _scopePath = path;
        }

        public string[] ScopePath => _scopePath;

        /// <summary>
        /// A null or empty scope returns the node itself. Otherwise it returns the first node
        /// matching the relative path, or null if nothing matches. For example, ("configuration",
        /// "managerSettings") selects "configuration/managerSettings".
        /// </summary>
        public System.Xml.XmlNode SelectNode(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmanager)
        {
            string path = GetScopePath();
            return !string.IsNullOrEmpty(path)
                    ? node.SelectSingleNode(path, nsmanager)
                    : node;
        }

        /// <summary>
        /// Copies the XmlNodeList into a List. Unlike SelectNode, an empty scope returns null
        /// rather than the node itself.
        /// </summary>
        public List<System.Xml.XmlNode> SelectNodes(System.Xml.XmlNode node, System.Xml.XmlNamespaceManager nsmanager)
        {
            string path = GetScopePath();
            if (!string.IsNullOrEmpty(path))
            {
                List<System.Xml.XmlNode> list = new List<System.Xml.XmlNode>();
                foreach (XmlNode currentNode in node.SelectNodes(path, nsmanager))
                {
                    list.Add(currentNode);
                }
                return list;
            }
            return null;
        }

        /// <summary>
        /// Appends each segment followed by "/" and then drops the final slash. ["configuration",
        /// "selfManagement", "perfCounters"] becomes "configuration/selfManagement/perfCounters",
        /// and a null or empty array becomes "".
        /// </summary>
        private string GetScopePath()
        {
            var path = new StringBuilder();
            if (this._scopePath != null)
            {
                foreach (var node in _scopePath)
                {
                    path.Append(string.Concat(node, @"/"));
                }
                // The length check stops the trim from going below zero when there were no
                // segments.
                if (path.Length > 0)
                    path.Length--;
            }
            return path.ToString();
        }

        private string[] _scopePath;
    }

    /// <summary>
    /// Base class for a single typed setting. Subclasses decide how Value is read and written and
    /// whether CanWrite is true.
    /// </summary>
    public abstract class XmlConfigValue<T>
    {
        /// <summary>Возвращает или задает значение, находящееся в секции</summary>
        public abstract T Value { get; set; }

        /// <summary>
        /// Приводит тип объяекта к типу значения секции
        /// </summary>
        /// <param name="settings">Объект, который приводится к типу значения секции</param>
        /// <returns>Возвращает значение секции</returns>
        public static implicit operator T(XmlConfigValue<T> settings)
        {
            // Lets a setting object be used wherever a T is expected. A null setting throws
            // NullReferenceException here.
            return settings.Value;
        }

        public override string ToString()
        {
            // Throws if Value is null, which can happen when T is a reference type.
            return Value.ToString();
        }

        /// <summary>
        /// Возвращает флаг доступности секции файла для произведения записи.
        /// </summary>
        public abstract bool CanWrite { get; }
    }

    /// <summary>
    /// Shared, stateless converters between the string stored in the XML and typed values. A single
    /// instance of each adapter is exposed through the static fields.
    /// </summary>
    public static class ValueAdapter
    {
        private class BooleanAdapter : IXmlConfigValueAdapter<bool>
        {
            public bool FromString(string value)
            {
                // Comparison ignores case, so "True" and "TRUE" give true. Any other text, such as
                // "1" or "yes", gives false, and a null string throws.
                return value.ToLower().Equals("true") ? true : false;
            }

            public string ToString(bool value)
            {
                return value ? "true" : "false";
            }
        }

        private class IntegerAdapter : IXmlConfigValueAdapter<int>
        {
            public int FromString(string value)
            {
                // Throws FormatException on non-numeric text and OverflowException outside the
                // Int32 range.
                return int.Parse(value);
            }

            public string ToString(int value)
            {
                return Convert.ToString(value);
            }
        }

        private class StringAdapter : IXmlConfigValueAdapter<string>
        {
            public string FromString(string value)
            {
                return value;
            }

            public string ToString(string value)
            {
                return value;
            }
        }
        private class SettingsLevelAdapter : IXmlConfigValueAdapter<Data.Model.SettingsLevel>
        {
            public Data.Model.SettingsLevel FromString(string value)
            {
                // Accepts an enum member name or a numeric string, and matching is case-sensitive.
                // ToString below writes the numeric value, so a value that is written and read
                // back goes through its number.
                return (Data.Model.SettingsLevel)Enum.Parse(typeof(Data.Model.SettingsLevel), value);
            }

            public string ToString(Data.Model.SettingsLevel value)
            {
                return Convert.ToString((int)value);
            }
        }

        private class TypeAdapter : IXmlConfigValueAdapter<Type>
        {
            public Type FromString(string value)
            {
                // Type.GetType returns null rather than throwing when the name cannot be resolved.
                return System.Type.GetType(value);
            }

            public string ToString(Type value)
            {
                // FullName carries no assembly name, so a value written here can only be read back
                // if Type.GetType can find it without one.
                return value.FullName;
            }
        }
        /// <summary>Экземпляр адаптера типа String</summary>
        public static readonly IXmlConfigValueAdapter<String> String = new StringAdapter();
        /// <summary>Экземпляр адаптера типа Int32</summary>
        public static readonly IXmlConfigValueAdapter<int> Integer = new IntegerAdapter();
        /// <summary>Экземпляр адаптера типа Boolean</summary>
        public static readonly IXmlConfigValueAdapter<Boolean> Boolean = new BooleanAdapter();
        /// <summary>Экземпляр адаптера типа Data.Model.SettingsLevel</summary>
        public static readonly IXmlConfigValueAdapter<Data.Model.SettingsLevel> SettingsLevel = new SettingsLevelAdapter();
        /// <summary>Экземпляр адаптера типа Type</summary>
        public static readonly IXmlConfigValueAdapter<Type> Type = new TypeAdapter();
    }
}
