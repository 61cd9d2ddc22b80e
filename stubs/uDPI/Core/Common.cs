// Stand-in for uDPI.Common: operation context and modes, message box enums, XML serializer, and the package's
// variable, enumeration, group and print definitions (read by ConfigurationReader from the package XML).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using uDPI.Configuration;
using uDPI.Core;

namespace uDPI.Common
{
    /// <summary>How a request reaches the device: Offline and OfflineDatabase use the offline dataset, all others the device
    /// (OFF_LINE too: its callers read live values with it, e.g. HART command 1 during a test).</summary>
    public enum OperationMode
    {
        Online, Offline, OfflineDatabase, OFF_LINE, Update, Interactive, Live, Normal, ACTIVE, ApplyAndGO, Asynchronous,
        BackGround, Background, Blocking, Command, Cyclic, Debug, Fast, Hart, Implicit, OnlineDevice, Output,
        Parameterization, Run, Runtime, SINGLE_ITEM_OPERATION_MODE, StartUp, WidgetOperationProgressBarDisable
    }

    public enum MessageButtons { OK, Ok = OK, OKCancel, YesNo, YesNoCancel }

    public enum MessageType { Information, Informational = Information, Warning, Question, Error }

    public enum MessageBoxResult { None, OK, Ok = OK, Cancel, Yes, No }

    [Serializable]
    public partial class OperationContext
    {
        public OperationMode OperationMode { get; set; }
        public Priorities Priority { get; set; }

        public bool IsOffline
        {
            get { return OperationMode == OperationMode.Offline || OperationMode == OperationMode.OfflineDatabase; }
        }
    }

    /// <summary>XML serialization; Deserialize gives null for empty or invalid text.</summary>
    public static partial class Serializer<T>
    {
        private static readonly XmlSerializer _Serializer = new XmlSerializer(typeof(T));

        public static string Serialize(T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                _Serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return default(T);
            }
            try
            {
                using (StringReader reader = new StringReader(text))
                {
                    return (T)_Serializer.Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                return default(T);
            }
            catch (XmlException)
            {
                return default(T);
            }
        }
    }

    public partial class VariableDefinition : ConfigurationElement
    {
        public string DataType { get; set; }
        public string Description { get; set; }
        public string Source { get; set; }
        public string Unit { get; set; }
        public string SpecialUnit { get; set; }
        public string LowerLimit { get; set; }
        public string UpperLimit { get; set; }
        public string Enum { get; set; }
        public string IncludeIf { get; set; }
        public string StorageType { get; set; } = "Static";
        public string Value { get; set; }
        public string Formatter { get; set; }
        public string DisplayFormat { get; set; }
        /// <summary>Initial value of the offline dataset.</summary>
        public string Default { get; set; }
        /// <summary>Length in bytes on the wire of a String or Packed value.</summary>
        public int Size { get; set; }
        public bool ReadOnly { get; set; }
    }

    public partial class EnumVariableDefinition : VariableDefinition { }

    public partial class ConditionalEnumVariableDefinition : EnumVariableDefinition { }

    public partial class FixedUnitVariableDefinition : VariableDefinition { }

    public partial class SpecialUnitVariableDefinition : VariableDefinition { }

    public partial class PVUnitVariableDefinition : VariableDefinition { }

    public partial class EnumerationDefinition : ConfigurationElement { }

    public partial class ConditionalEnumerationDefinition : EnumerationDefinition { }

    public partial class EnumGroupDefinition : ConfigurationElement
    {
        public string IncludeIf { get; set; }
    }

    public partial class EnumItemDefinition : ConfigurationElement
    {
        public string IncludeIf { get; set; }
        public string Value { get; set; }
    }

    public partial class GroupDefinition : ConfigurationElement { }

    public partial class PrintDefinition : ConfigurationElement
    {
        public List<PrintGroupDefinition> GetChildren()
        {
            return Children.OfType<PrintGroupDefinition>().ToList();
        }
    }

    public partial class PrintGroupDefinition : ConfigurationElement
    {
        public string IncludeIf { get; set; }

        public new IEnumerable<PrintItemDefinition> Children
        {
            get { return base.Children.OfType<PrintItemDefinition>(); }
        }
    }

    public partial class PrintItemDefinition : ConfigurationElement { }
}
