// Stand-in for the uDPI UI definitions (uDPI.Common, uDPI.Configuration): control, layout, operation, menu group and
// validator definitions that the package's UI XML is read into, and the status of a data item.
using uDPI.Configuration;

namespace uDPI.Common
{
    public enum IOStatus
    {
        NONE, Unchanged, Changed, HOT, READ, ReadError, DYNAMIC, DynamicDataUnchanged, NotConfigured, NotAvailable, Disconnected
    }

    public partial class ControlDefinition : ConfigurationElement
    {
        protected int _Height = -1, _Width = -1, _left, _top;
        public string Description { get; set; }
        public string ErrorDescription { get; set; }
        public string DataItem { get; set; }
        public string BackColor { get; set; }
        public string Background { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public string Margin { get; set; }
        public string HorizontalAlignment { get; set; }
        public string VerticalAlignment { get; set; }
        public string TextAlignment { get; set; }
        public string IncludeIf { get; set; }
        public bool ShowUnit { get; set; }
        public bool NavigationEvent { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public bool IsDefault { get; set; }
        public bool IsDynamic { get; set; }
        public bool NoTitle { get; set; }
        public int Width { get { return _Width; } set { _Width = value; } }
        public int Height { get { return _Height; } set { _Height = value; } }
        public int MaxLength { get; set; }
        public int MaxWidth { get; set; }
        public int LabelWidth { get; set; }
    }

    public partial class LayoutDefinition : ControlDefinition { }

    public partial class OperationDefinition : ConfigurationElement
    {
        public string Type { get; set; }
    }
}

namespace uDPI.Configuration
{
    public partial class ValidatorDefinition : ConfigurationElement
    {
        public string Type { get; set; }
        public string ErrorDescription { get; set; }
    }

    public partial class FormatValidatorDefinition : ValidatorDefinition
    {
        public string Format { get; set; }
    }
}

namespace uDPI.Device
{
    public partial class MenuGroupDefinition : ConfigurationElement
    {
        public string Mode { get; set; }
    }
}
