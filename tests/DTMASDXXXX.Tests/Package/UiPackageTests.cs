/*
 * Checks the package's UI.xml against the client device, the package model and the compiled
 * assemblies. The constructor runs the frame's init and builds and initializes a client device
 * from the DTM's information. It also loads the package model and the parsed UI.xml root, which
 * every test then reads without changing. The tests walk the configuration tree for menus,
 * controls, operations, mediators, pages and features, and they check named types and constructor
 * signatures through AssemblyClasses. Each test collects its failures in a list and reports them
 * in one assertion, so a single run names every offender.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceASDXXXX.Controls;
using DTMASDXXXX.UI;
using FrameHost;
using uDPI.Common;
using uDPI.Configuration;
using uDPI.Core;
using uDPI.Device;
using uDPI.UI;
using uDTMBase.Common;
using Xunit;

namespace DTMASDXXXX.Tests.Package
{
    /// <summary>
    /// The package's user interface (UI.xml) as the client device reads it: a menu for each function, a class with the
    /// constructor the framework calls for each type it names, a package variable for each item, and its events joined
    /// to the operations and widgets. Types are checked in the assemblies' metadata: the WPF controls can't load under Mono.
    /// </summary>
    [Collection("Display settings")]
    public class UiPackageTests
    {
        /// <summary>
        /// These are full type names as they appear in the parameter lists that
        /// AssemblyClasses.ConstructorsOf returns, so constructor signatures are compared as
        /// strings.
        /// </summary>
        private const string Logger = "uDPI.Log.ILogger", Controller = "uDPI.UI.IWidgetController";
        /// <summary>
        /// The frame's output goes to a StringWriter that nothing reads, because these tests use
        /// only the DTM the frame hosts.
        /// </summary>
        private readonly Frame _Frame = new Frame(new StringWriter());
        private readonly IClientDevice _Device;
        private readonly DeviceModel _Model;
        private readonly ConfigurationElement _Root;

        public UiPackageTests()
        {
            // Init runs before GetDtmInfo is read, so the DTM has its information and install path
            // to report.
            _Frame.Run(new[] { "init" });
            DtmInfo dtmInfo = Serializer<DtmInfo>.Deserialize(_Frame.Dtm.GetDtmInfo());
            // The package is identified by assembly name, version and token together with the
            // DTM's path, and the same identity serves both the client device and the model loaded
            // below.
            AssemblyPackageInformation package = new AssemblyPackageInformation("DeviceASDXXXX.Package", "1.0.8.0", "ecc332b3add3459c", dtmInfo.Path);
            _Device = DeviceFactory.CreateDevice(dtmInfo.LanguageID, dtmInfo.Name, package, new DTMASDXXXXFrameUi(_Frame.Dtm, new uDPI.Log.Logger("test", Path.GetTempPath())));
            // If Initialize returns false, construction fails and so does every test in the class.
            Assert.True(_Device.Initialize());
            _Model = DeviceModel.Load(dtmInfo.LanguageID, package);
            // _Root is UI.xml as ConfigurationReader parses it from the package stream, separate
            // from the device's own UIConfiguration.
            _Root = ConfigurationReader.Read(_Model.Package.GetFileStream("UI.xml"));
        }

        /// <summary>
        /// Matches on the simple runtime class name, so element classes need no compile-time
        /// reference; a class with another name is simply not returned.
        /// </summary>
        private IEnumerable<IConfigurationElement> Elements(string className)
        {
            return _Root.Descendants<IConfigurationElement>().Where(e => e.GetType().Name == className);
        }

        /// <summary>
        /// The comma is part of each prefix, so only these two classes match and no class whose
        /// name merely begins the same way.
        /// </summary>
        private static bool IsTextControl(ControlDefinition control)
        {
            return control.Type.StartsWith("DeviceASDXXXX.Controls.GridTextControl,") || control.Type.StartsWith("DeviceASDXXXX.Controls.SliderTextControl,");
        }

        [Fact]
        public void EveryFunctionHasItsMenuAndEveryNamedTypeItsClassAndConstructor()
        {
            // For each function id, OnActiveXInit returns the name of that function's menu group,
            // and a null group means the function has no menu.
            foreach (string id in new[] { "100", "101", "102", "103", "104", "1231", "1232" })
            {
                // OnActiveXInit takes the container and mode by reference, so both need locals.
                Jigfdt.Fdt100.IFdtContainer container = null;
                int mode = 2;
                MenuGroupDefinition group = _Device.UIConfiguration.GetMenuGroupDefinition(_Frame.Dtm.OnActiveXInit("ui" + id, id, null, ref container, ref mode));
                Assert.NotNull(group);
                // MenuDefinition items are filtered out, which leaves the leaves; each leaf must
                // name either a menu group or a widget.
                foreach (MenuItemDefinition item in group.Descendants<MenuItemDefinition>().Where(i => !(i is MenuDefinition)))
                    Assert.True(_Device.UIConfiguration.GetMenuGroupDefinition(item.Name) != null || _Device.UIConfiguration.GetWidgetDefinition(item.Name) != null, item.Name);
            }

            // missing collects type strings that have no class or no matching constructor; named
            // collects every class name the package mentions, for the second half of the test.
            List<string> missing = new List<string>();
            HashSet<string> named = new HashSet<string>();
            // check records the class name (the text before the first comma of the
            // assembly-qualified type) and accepts the type if any of its constructors' parameter
            // lists satisfies takes; a null list means the class was not found.
            System.Action<string, System.Func<string[], bool>> check = (type, takes) =>
            {
                named.Add(type.Split(',')[0].Trim());
                List<string[]> constructors = AssemblyClasses.ConstructorsOf(type);
                if (constructors == null || !constructors.Any(takes)) missing.Add(type);
            };
            // Controls must have a parameterless constructor.
            foreach (ControlDefinition control in _Root.Descendants<ControlDefinition>().Where(c => c.Type != null)) check(control.Type, p => p.Length == 0);
            foreach (OperationDefinition operation in _Root.Descendants<OperationDefinition>())
            {
                List<string> definitions = new List<string>();
                // Walking the definition's class and all its bases lets an operation's first
                // parameter be any of them, for example a base definition type when the element is
                // a derived one.
                for (System.Type type = operation.GetType(); type != null; type = type.BaseType) definitions.Add(type.FullName);
                check(operation.Type, p => p.Length == 3 && definitions.Contains(p[0]) && p[1] == Controller && p[2] == Logger);
            }
            // A mediator's Name carries its type.
            foreach (IConfigurationElement mediator in Elements("WidgetMediatorDefinition")) check(mediator.Name, p => p.SequenceEqual(new[] { "System.String", Controller, Logger }));
            // Only pages with both a Name and a TypeOf are checked; the others are skipped.
            foreach (IConfigurationElement page in Elements("MethodPageDefinition").Where(p => p.Name != null && ((ConfigurationElement)p).TypeOf != null)) check(((ConfigurationElement)page).TypeOf, p => p.SequenceEqual(new[] { Logger }));
            // Features from the package configuration and from UI.xml are checked alike, against
            // the same four-parameter signature.
            foreach (FeatureDefinition feature in _Model.Configuration.Features.Concat(_Root.Descendants<FeatureDefinition>()).Where(f => f.Type != null))
                check(feature.Type, p => p.SequenceEqual(new[] { "System.String", "System.String", "uDPI.Device.IDeviceBase", Logger }));
            Assert.True(missing.Count == 0, "No class or constructor: " + string.Join(", ", missing));

            // Every mediator, operation and method page of the business logic has its place in the package, but the
            // classic trace save, whose chart only the left-out TraceTestOperation.2.cs fills (README).
            AssemblyClasses logic = AssemblyClasses.Of("DTMASDXXXX.BL");
            // Every concrete subclass of these bases in the business logic assembly must be named
            // somewhere in the package.
            string[] bases = { "uDPI.UI.Mediators.WidgetMediatorBase", "uDPI.UI.Operations.OperationBase", "uDPI.UI.MethodPage" };
            // Adding this class to named is what makes the exception above; any other unnamed
            // class is still reported.
            named.Add("DTMASDXXXX.BL.SaveTraceTestImageOperation");
            // Abstract classes are skipped, and Derives gets an assembly-qualified name by
            // appending the assembly to each class name.
            List<string> unplaced = logic.Bases.Keys.Where(c => !logic.Abstract.Contains(c) && bases.Any(b => AssemblyClasses.Derives(c + ", DTMASDXXXX.BL", b)) && !named.Contains(c)).ToList();
            Assert.True(unplaced.Count == 0, "Not in the package: " + string.Join(", ", unplaced));
        }

        [Fact]
        public void EveryItemAWidgetNamesIsAPackageVariableAndEveryIncludeIfAFeature()
        {
            // The SortedSet drops duplicates and keeps the failure message in a stable order.
            SortedSet<string> items = new SortedSet<string>(Elements("SubscribeItemDefinition").Select(e => e.Name));
            foreach (ControlDefinition control in _Root.Descendants<ControlDefinition>())
            {
                // A control's DataItem is used when it has one; otherwise a data control other
                // than a button counts under its own Name.
                if (control.DataItem != null) items.Add(control.DataItem);
                else if (control.Type != null && !(control is ButtonDefinition) && AssemblyClasses.Derives(control.Type, "DeviceASDXXXX.Controls.DataControl")) items.Add(control.Name);
            }
            // An item counts as a package variable only if the package configuration defines a
            // variable of that name.
            string[] notVariables = items.Where(i => _Model.Configuration.GetVariableDefinition(i) == null).ToArray();
            // Each distinct IncludeIf value must equal the Name of a feature in the package
            // configuration.
            string[] notFeatures = _Root.Descendants<ControlDefinition>().Select(c => c.IncludeIf).Where(f => f != null).Distinct().Where(f => !_Model.Configuration.Features.Any(d => d.Name == f)).ToArray();
            // One assertion reports both lists together.
            Assert.True(notVariables.Length + notFeatures.Length == 0, "Not package variables: " + string.Join(" ", notVariables) + "; not package features: " + string.Join(" ", notFeatures));
        }

        [Fact]
        public void EveryTextTheBuiltCodeAsksForWithoutOneOfItsOwnIsInEachLanguageOfThePackage()
        {
            // The keys are the union of the resource keys AssemblyClasses finds in four
            // assemblies; the NotEmpty check keeps a scan that finds nothing from letting the test
            // pass with nothing checked.
            SortedSet<string> keys = new SortedSet<string>(new[] { "DeviceASDXXXX.Controls", "DTMASDXXXX.BL", "DTMASDXXXX.UI", "DTMASDXXXX.DTMBO" }.SelectMany(a => AssemblyClasses.Of(a).ResourceKeys));
            Assert.NotEmpty(keys);
            List<string> missing = new List<string>();
            foreach (LanguageDefinition language in _Model.Languages)
            {
                // The shared device's provider is switched to each package language in turn, and
                // the switch itself must succeed.
                Assert.True(_Device.ResourceProvider.ChangeLanguage(language.Culture));
                // When GetString returns the key unchanged, the key counts as missing for that
                // culture.
                missing.AddRange(keys.Where(k => _Device.ResourceProvider.GetString(k) == k).Select(k => language.Culture + " " + k));
            }
            Assert.True(missing.Count == 0, "Missing strings: " + string.Join(", ", missing));
        }

        [Fact]
        public void EveryParameterHasALabelledFormAndEveryTableRowTheRangeAndDefaultOfItsVariable()
        {
            // Both text controls show their label for a line definition (ApplyControlState); the live values' table labels its own.
            string[] unlabelled = _Root.Descendants<ControlDefinition>().Where(c => c.Type != null && IsTextControl(c)
                && !(c is LineTextDefinition) && !(c.Parent is TableColumnDefinition)).Select(c => c.Name).ToArray();
            // The test skips line definitions and controls inside table columns, so every other
            // text control must show a label.
            Assert.True(unlabelled.Length == 0, "Without a label: " + string.Join(" ", unlabelled));
            // Each row's first control names its variable, so First throws on a row without
            // controls, and a name with no variable fails on the null.
            foreach (ParameterRowDefinition row in _Root.Descendants<ParameterRowDefinition>())
            {
                VariableDefinition variable = _Model.Configuration.GetVariableDefinition(row.Children.OfType<ControlDefinition>().First().Name);
                // A row needs non-empty range and default texts, and its default value must equal
                // the variable's Default.
                Assert.True(!string.IsNullOrEmpty(row.RangeText) && !string.IsNullOrEmpty(row.DefaultText) && row.DefaultValue == variable.Default, row.Name);
            }
        }

        [Fact]
        public void EveryNumberATextControlEditsHasAValidatorTheDeviceServesThatPassesTheNumberAsItIsTyped()
        {
            // The controls check the text and give an emptied box its device value back inside their loop over the item's validators.
            foreach (ControlDefinition control in _Root.Descendants<ControlDefinition>().Where(c => c.Enabled && c.Type != null && IsTextControl(c)))
            {
                // The variable comes from DataItem if the control has one, otherwise from the
                // control's Name.
                VariableDefinition variable = _Model.Configuration.GetVariableDefinition(control.DataItem ?? control.Name);
                // Only numeric values the user can write are checked; read-only, String and Packed
                // variables are skipped.
                if (variable.ReadOnly || variable.DataType == "String" || variable.DataType == "Packed") continue;
                // Only the first validator of a variable is tested.
                ValidatorDefinition definition = variable.Children.OfType<ValidatorDefinition>().FirstOrDefault();
                uDPI.UI.Validators.IValidator validator = definition == null ? null : _Device.GetValidator(definition.Type);
                Assert.True(validator != null, variable.Name);
                // Definition is set before any IsValid call, because the validator checks against
                // this definition.
                validator.Definition = definition;
                // The partial inputs of typing must pass (an empty box, a lone minus, a trailing
                // point), while letters and a trailing space must fail.
                Assert.True(new[] { "", "-", "5.", "12.5" }.All(validator.IsValid) && !validator.IsValid("1a") && !validator.IsValid("1 "), variable.Name);
            }
        }

        [Fact]
        public void EveryBitAStatusBoardShowsIsReadByItsWidget()
        {
            // StatusBoardMediator sets only the bits that the widget's read brings back.
            string[] bits = AssemblyClasses.Of("DeviceASDXXXX.Controls").Literals["DeviceASDXXXX.Controls.StatusBoard"].Where(l => _Model.Configuration.GetVariableDefinition(l) != null).ToArray();
            // Requiring PST_Fail shows that the literal scan found the board's bits at all.
            Assert.Contains("PST_Fail", bits);
            // Only widgets that contain a StatusBoard control are checked.
            ConfigurationElement[] widgets = Elements("WidgetDefinition").Cast<ConfigurationElement>()
                .Where(w => w.Descendants<ControlDefinition>().Any(c => c.Type != null && c.Type.StartsWith("DeviceASDXXXX.Controls.StatusBoard,"))).ToArray();
            Assert.NotEmpty(widgets);
            // Each such widget must subscribe to every bit, so Except has to leave nothing.
            foreach (ConfigurationElement widget in widgets)
                Assert.Empty(bits.Except(widget.Descendants<IConfigurationElement>().Where(e => e.GetType().Name == "SubscribeItemDefinition").Select(e => e.Name)));
        }

        [Fact]
        public void AWidgetsControllerMakesItsMediatorsRunsTheOperationsOfItsEventsAndOpensTheWidgetsItNames()
        {
            // Initialize is expected to create the widget's mediators in this order.
            WidgetController controller = new WidgetController(_Device, _Device.Logger) { Definition = _Device.UIConfiguration.GetWidgetDefinition("UnitDisplaySettings") };
            controller.Initialize();
            Assert.Equal(new[] { "UnitSettingMediator", "DisplaySettingMediator" }, controller.MediatorCollection.Select(m => m.GetType().Name));
            // The US preset sets UnitSetting, which is static state; the class's xUnit collection
            // keeps it from running in parallel with the other tests of that collection.
            controller.ExecuteEvent("UnitsPresetUS");
            Assert.Equal("psi", UnitSetting.PressureUnit);
            // The SI preset brings the units back to base, so later tests start from base units.
            controller.ExecuteEvent("UnitsPresetSI");
            Assert.True(UnitSetting.IsBase);

            List<string> opened = new List<string>();
            // The handlers record each open request the frame UI raises, tagged as method or
            // popup.
            _Device.FrameUi.ShowMethod += name => opened.Add("method " + name);
            _Device.FrameUi.ShowPopup += name => opened.Add("popup " + name);
            // The frame goes online first, because methods open only while the DTM is online.
            _Frame.Run(new[] { "online" });
            controller.ExecuteEvent("DeviceColdStart");
            controller.ExecuteEvent("PstTestWindow");
            Assert.Equal(new[] { "method DeviceColdStart", "popup PstTestWindow" }, opened);
            // Disposing the controller removes it from the device's widget list.
            controller.Dispose();
            Assert.DoesNotContain(controller, _Device.WidgetCollection);
        }
    }
}
