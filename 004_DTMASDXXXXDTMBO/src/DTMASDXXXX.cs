/*
 * Defines the COM-visible device DTM business object and a static helper class for type
 * conversions. The constructor fills _DtmInfo from the executing assembly's location, and later
 * overrides rely on it: CreateDeviceModel passes its Path to the device model, and
 * InitializeLogger builds the log configuration path from it. GetProtocolSpecificDeviceDtmImpln
 * yields an implementation only for HART. InitializeDtmFunctions builds a function menu tree whose
 * ids must line up across several lists, and the static registration methods add or remove
 * registry keys at COM registration time. Extension converts HART transaction requests and
 * responses between the uDPI and uDTM contract types, and maps data type names to FDT data types.
 */
namespace DTMASDXXXX.DTMBO
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using global::DTMASDXXXX.DTMBO.DeviceModel;
    using uDPI.DataTypes;
    using uDPI.DataTypes.Communication.HART;
    using uDPI.Util;
    using uDTM.Common;
    using uDTM.Common.DataContracts;
    using uDTM.Common.DtmCommunication;
    using uDTM.Core;
    using uDTM.Hart;
    using uDTMBase.DeviceDtm;
    using uDTMBase.DeviceDtm.DeviceModel;

    #endregion

    /// <summary>
    /// The Guid attribute fixes the CLSID under which COM registers this class, and the constructor
    /// also reads it back through typeof(DTMASDXXXX).GUID as DtmDevTypeID, so changing it changes
    /// both values at once. ClassInterfaceType.None means COM clients see only the interfaces the
    /// class implements, not a generated class interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("ca6d3227-ea03-41aa-a433-fe9564179e4a")]
    [ProgId("GardaTo-DTMASDXXXX.BO.V10")]
    [ClassInterface(ClassInterfaceType.None)]
    public class DTMASDXXXX : UDeviceDtm
    {
        #region constructor

        /// <summary>
        /// <para>Per DTM: customize the initialization</para>
        /// </summary>
        public DTMASDXXXX()
        {
            // Location is the full path of this assembly's file on disk; the next lines split it
            // into directory and file name.
            string dtmBoAssemblyPath = Assembly.GetExecutingAssembly().Location;

            // For example, C:\Dtm\Bo.dll gives Path C:\Dtm and AssemblyName Bo.dll. Path is the
            // base that CreateDeviceModel hands to the model and that InitializeLogger uses to
            // find logConfig.xml, so it must be set before those overrides run.
            _DtmInfo.Path = Path.GetDirectoryName(dtmBoAssemblyPath);
            _DtmInfo.AssemblyName = Path.GetFileName(dtmBoAssemblyPath);
            // This is the ProgId of the separate UI ActiveX component, not of this class, whose
            // own ProgId attribute differs from it only in the suffix.
            _DtmInfo.ActivexProgId = "GardaTo-DTMASDXXXX.UI.V10";
            // Reads the GUID from the Guid attribute above, so the device type id always equals
            // this class's COM CLSID.
            _DtmInfo.DtmDevTypeID = typeof(DTMASDXXXX).GUID.ToString();
        }

        #endregion

        #region DtmBoBase

        /// <summary>
        /// Creates the UDTMBOModel which consists of all the backend components like DeviceModel, ChannelManager etc.
        /// </summary>
        /// <returns>The instance of the UDTMBOModel</returns>
        protected override IUDeviceDtmBOModel CreateDeviceModel()
        {
            // The same object acts as both the online and the offline communication provider;
            // these assignments only pick the two interface views that the model receives.
            IOnlineCommunication onlineCommunication = this;
            IOfflineCommunication offlineCommunication = this;

            // Builds a new model on each call, with the assembly directory from the constructor as
            // its base path.
            return new global::DTMASDXXXX.DTMBO.DeviceModel.DeviceDtmBOModel(onlineCommunication, offlineCommunication, _DtmInfo.Path, 1033);
        }

        /// <summary>
        /// Internal method to initialize Logger
        /// </summary>
        protected override void InitializeLogger()
        {
            // logger initialization
            string machineSpecificFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The config file is looked up next to the DTM assembly rather than in the process
            // working directory. The local application data folder is passed to the logger as its
            // machine-specific folder.
            string logConfigFilePath = Path.Combine(_DtmInfo.Path, "logConfig.xml");
          
            _Log = new uDTM.Common.Logger( "ASD Positioner DTM", machineSpecificFolderPath, logConfigFilePath);
        }
        /// <summary>
        /// Implements IFdtDtmBo interfcae. The client application shall invoke this method before releasing the DTM instance.
        /// </summary>
        /// <returns>True if the DTM instance can be released.</returns>
        public override bool PrepareToRelease()
        {
            // Without an event sink the base release is never reached and false is returned, which
            // tells the caller this instance cannot be released yet.
            if (null == _DtmEvents)
            {
                _Log.Error("DTMASDXXXX::PrepareToRelease : DtmEvents is NULL. Not able to close the ActiveX control.");
                return false;
            }

            // The sink must also implement IFdtActiveX to accept close requests for UI controls; a
            // sink of any other type blocks the release in the same way.
            Jigfdt.Fdt100.IFdtActiveX actxHandler = _DtmEvents as Jigfdt.Fdt100.IFdtActiveX;
            if (null == actxHandler)
            {
                _Log.Error("DTMASDXXXX::PrepareToRelease : IFdtActiveX is NULL. Not able to close the ActiveX control.");
                return false;
            }

            // ToList takes a snapshot of the keys, so the loop does not enumerate the map itself
            // while the close requests run.
            _ActivexMap.Keys.ToList()
                           .ForEach(invokeId =>
                            {
                                // A refused close request is only logged. The loop goes on with
                                // the remaining ids, and the release still continues to the base
                                // class.
                                bool status = actxHandler.CloseActiveXControlRequest(invokeId);
                                if (false == status)
                                {
                                    _Log.Error(string.Format("DTMASDXXXX::PrepareToRelease: CloseActiveXControlRequest failed for : {0}", invokeId));
                                }
                            });
            
            return base.PrepareToRelease();
        }

        /// <summary>
        /// Inform Ui to stop any Polling/JobManager functionality and then release all the communication resources gracefully.
        /// </summary>
        /// <returns>Indicates whether the communication has been released/closed successfully or not.</returns>
        public override bool PrepareToReleaseCommunication()
        {
            // The UI is asked first through a PrepareCommunicationRelease event, so it can stop
            // its own work. If it answers false, communication stays open, false is returned and
            // the base release is skipped.
            bool status = NotifyDtmEvent(EventTypes.PrepareCommunicationRelease, Boolean.TrueString);
            if (false == status)
            {
                _Log.Error("DTMASDXXXX::PrepareToReleaseCommunication:Failed to release communication, UI Component rejects the release communication");
                return false;
            }

            return base.PrepareToReleaseCommunication();
        }

        #endregion DtmBoBase

        #region COM Registration Methods

        /// <summary>
        /// Registers this DTM as an FDT DTM by adding the added keys to the windows registry.
        /// </summary>
        [ComRegisterFunction]
        public static void ComRegister(string key)
        {
            // Get the class name
            StringBuilder progId = new StringBuilder(key);
            // remove elements so that we have progId in the form <Vendor name>.<Device DTM name>
            progId.Replace(@"HKEY_CLASSES_ROOT\", "");
            // key to HKEY_CLASSES_ROOT\<ProgId>\Implemented Categories
            Microsoft.Win32.RegistryKey progIdKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId.ToString() + @"\Implemented Categories", true);

            // add key for FDT12
            Microsoft.Win32.RegistryKey FDT12CategoryKey = progIdKey.CreateSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            // SetValue with an empty name writes the key's default value. This key sits under
            // Implemented Categories of the key passed in, which is opened relative to
            // HKEY_CLASSES_ROOT once the hive prefix is removed from it.
            FDT12CategoryKey.SetValue("", "FDT DTM");    // set the default value for FDT12
            FDT12CategoryKey.Close();

            // add key for DTMDEVICE of FDT12

            Microsoft.Win32.RegistryKey DeviceCategoryKey = progIdKey.CreateSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            // The second category key is written like the first; both keys are created with read
            // and write access to their subtree.
            DeviceCategoryKey.SetValue("", "FDT DTM Device");     // set the default value for DTM device
            DeviceCategoryKey.Close();

            // add key for protocol specifc channels
            string guidString = EnumUtility.GetEnumDescription(BusProtocols.HART);
            // The subkey name is the description string attached to the HART member of
            // BusProtocols, so this registry entry changes whenever that description changes.
            Microsoft.Win32.RegistryKey protocolKey = progIdKey.CreateSubKey(guidString, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            // The protocol key's default value is the enum member name, which here is HART.
            protocolKey.SetValue("", BusProtocols.HART.ToString());     // protocol name
            protocolKey.Close();
        }

        /// <summary>
        /// Removes the registry entries of the DTM from the windows registry.
        /// </summary>
        [ComUnregisterFunction]
        public static void ComUnregister(string key)
        {
            // Registration passes a full key path. For example, HKEY_CLASSES_ROOT\X loses its hive
            // prefix below and becomes X, which is then relative to Registry.ClassesRoot.
            StringBuilder progId = new StringBuilder(key);
            // DeleteSubKeyTree below removes this key with all of its subkeys, so the category and
            // protocol keys written by ComRegister go with it.
            progId.Replace(@"HKEY_CLASSES_ROOT\", "");
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId.ToString(), true);
            // DTM is its own InProcServer32, remove all keys associated with it.
            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(progId.ToString());
        }

        #endregion COM Registration Methods

        #region Per DTM: Customize the methods for generating protocol specific Dtm Implementations

        /// <summary>
        /// This methodis used to create the relevant Dtm implementation based on the protocol.
        /// </summary>
        /// <param name="protocol">The protocol supported by the specific Dtm Implementation.</param>
        /// <returns>Returns the specific protocol Dtm Implementation</returns>
        protected override UDeviceDtmImpl GetProtocolSpecificDeviceDtmImpln(Protocols protocol)
        {
            UDeviceDtmImpl dtmImplementation = null;
            // Only HART produces an implementation; any other protocol returns null.
            if (protocol == Protocols.HART)
            {
                // The implementation gets the DTM's shared info, frame, parent, model, container,
                // package and logger, plus this object. The channel configuration file name is set
                // only on this branch, so for any other protocol it keeps whatever value it had
                // before.
                dtmImplementation = new UHartDeviceDtmImpln(_DtmInfo, _FrameInfo, _ParentDtmnfo, _DeviceModel, _FdtContainer, _Package, _Log, this);
                _ChannelConfigurationFile = "HARTDtmChannels.xml";
            }

            return dtmImplementation;
        }
        #endregion

        #region Per DTM: CustomizableMethods
       /// <summary>
        /// This method is responsible for initializing the dtm function list
        /// </summary>
        protected override void InitializeDtmFunctions()
        {
            // Initialize the dtm function list
            _DtmFunctions = new FdtDtmFunctions();

            // Initialize of the external Functions - List of external functions is String format
            Functions functions = new Functions() { Label = "External Functions", Name = "ExFuns1", Help = @"Help text for External Functions 1" };

            // Remove function list
            List<Function> externalFunctions = new List<Function>();

            // Intialize of the standard function list
            StandardFunctions fdtStandardFunctions = new StandardFunctions(_FrameInfo.GetReleaseVersion())
            {
                  
                Name = "Configuration",
                Help = "Help text for Configuration",
                ApplicationId = new FdtApplicationId() { ApplicationId = uDTM.DataTypes.FdtApplicationIds.HOST_MENU },
                Status = new uDTM.Common.DataContracts.Status() { Enabled = uDTM.DataTypes.BooleanType.True },
                OperationMode = uDTM.DataTypes.OperationMode.ONLINE,
                FunctionList = new List<Function>()
                {
                    new Function()
                    {
                        // Id 1231 is the online group entry. The same value is used by
                        // standardFunction1 and by OnlinedefaultFunctionId, so all three must
                        // change together.
                        Label = "Parameterize",
                        Name = "OnlineMenuGroup",
                        Help = @"Help text for Overview",
                        HasGUI = uDTM.DataTypes.BooleanType.True,
                        FunctionId = 1231,
                        Resizable = uDTM.DataTypes.BooleanType.True,
                        Printable = uDTM.DataTypes.BooleanType.False,
                        Status = new uDTM.Common.DataContracts.Status() { Toggle = uDTM.DataTypes.BooleanType.True, Enabled = uDTM.DataTypes.BooleanType.True },
                        OperationMode = uDTM.DataTypes.OperationMode.ONLINE
                    }
                }
            };

            // Ids 100 to 103 are hidden toggle functions with a GUI. They are added to the online
            // group's list below, and unlike the group entry they are printable.
            Function mainFunction = new Function()
            {
                Label = "Main",
                Name = "Main",
                Help = string.Empty,
                HasGUI = uDTM.DataTypes.BooleanType.True,
                FunctionId = 100,
                Resizable = uDTM.DataTypes.BooleanType.True,
                Printable = uDTM.DataTypes.BooleanType.True,
                Status = new uDTM.Common.DataContracts.Status() { Toggle = uDTM.DataTypes.BooleanType.True, Hidden = uDTM.DataTypes.BooleanType.True },
                OperationMode = uDTM.DataTypes.OperationMode.ONLINE
            };

            Function operateFunction = new Function()
            {
                Label = "Operate",
                Name = "Operate",
                Help = string.Empty,
                HasGUI = uDTM.DataTypes.BooleanType.True,
                FunctionId = 101,
                Resizable = uDTM.DataTypes.BooleanType.True,
                Printable = uDTM.DataTypes.BooleanType.True,
                Status = new uDTM.Common.DataContracts.Status() { Toggle = uDTM.DataTypes.BooleanType.True, Hidden = uDTM.DataTypes.BooleanType.True },
                OperationMode = uDTM.DataTypes.OperationMode.ONLINE
            };

            Function deviceSettingsFunction = new Function()
            {
                Label = "Device Settings",
                Name = "Device Settings",
                Help = string.Empty,
                HasGUI = uDTM.DataTypes.BooleanType.True,
                FunctionId = 102,
                Resizable = uDTM.DataTypes.BooleanType.True,
                Printable = uDTM.DataTypes.BooleanType.True,
                Status = new uDTM.Common.DataContracts.Status() { Toggle = uDTM.DataTypes.BooleanType.True, Hidden = uDTM.DataTypes.BooleanType.True },
                OperationMode = uDTM.DataTypes.OperationMode.ONLINE
            };

            Function statusFunction = new Function()
            {
                Label = "Status",
                Name = "Status",
                Help = string.Empty,
                HasGUI = uDTM.DataTypes.BooleanType.True,
                FunctionId = 103,
                Resizable = uDTM.DataTypes.BooleanType.True,
                Printable = uDTM.DataTypes.BooleanType.True,
                Status = new uDTM.Common.DataContracts.Status() { Toggle = uDTM.DataTypes.BooleanType.True, Hidden = uDTM.DataTypes.BooleanType.True },
                OperationMode = uDTM.DataTypes.OperationMode.ONLINE
            };

            // Together with the group entry, these four calls leave five functions in the online
            // list fdtStandardFunctions.
            fdtStandardFunctions.FunctionList.Add(mainFunction);
            fdtStandardFunctions.FunctionList.Add(operateFunction);
            fdtStandardFunctions.FunctionList.Add(deviceSettingsFunction);
            fdtStandardFunctions.FunctionList.Add(statusFunction);

            // Links a host-menu standard function to the online group through id 1231. The link is
            // by number only, so a mismatch would not be caught here.
            StandardFunction standardFunction1 = new StandardFunction()
            {
                Name = "OnlineMenuGroup",
                Help = " text for Configuration",
                FunctionId = 1231, // This should match the fuction id of the functiongroup1
                PrintableStandardFunction = uDTM.DataTypes.BooleanType.False,
                OperationMode = uDTM.DataTypes.OperationMode.ONLINE,
                Status = new uDTM.Common.DataContracts.Status() { Enabled = uDTM.DataTypes.BooleanType.True },
                ApplicationId = new FdtApplicationId() { ApplicationId = uDTM.DataTypes.FdtApplicationIds.HOST_MENU }
            };

            // Intialize of the standard function list
            StandardFunctions fdtStandardFunctions1 = new StandardFunctions(_FrameInfo.GetReleaseVersion())
            {
                Name = "Configuration",
                Help = "Help text for Configuration",
                ApplicationId = new FdtApplicationId() { ApplicationId = uDTM.DataTypes.FdtApplicationIds.DEVICE_CONFIGURATION },
                Status = new uDTM.Common.DataContracts.Status() { Enabled = uDTM.DataTypes.BooleanType.True },
                OperationMode = uDTM.DataTypes.OperationMode.OFFLINE,
                FunctionList = new List<Function>()
                {
                    new Function()
                    {
                        // Id 1232 is the offline group entry; standardFunction2 and
                        // OfflinedefaultFunctionId use the same value.
                        Label = "Offline",
                        Name = "OfflineMenuGroup",
                        Help = " text for Configuration",
                        HasGUI = uDTM.DataTypes.BooleanType.True,
                        Resizable = uDTM.DataTypes.BooleanType.True,
                        FunctionId = 1232, // This should match the fuction id of the functiongroup1
                        Printable = uDTM.DataTypes.BooleanType.False,
                        OperationMode = uDTM.DataTypes.OperationMode.OFFLINE,
                        Status = new uDTM.Common.DataContracts.Status() { Enabled = uDTM.DataTypes.BooleanType.True }
                    }
                }
            };

            // After the Add below, the offline list holds two entries: group 1232 and this hidden
            // function with id 104.
            Function offlineFunction = new Function()
            {
                Label = "Offline",
                Name = "OfflineMenuGroup",
                Help = string.Empty,
                HasGUI = uDTM.DataTypes.BooleanType.True,
                FunctionId = 104,
                Printable = uDTM.DataTypes.BooleanType.True,
                Status = new uDTM.Common.DataContracts.Status() { Toggle = uDTM.DataTypes.BooleanType.False, Hidden = uDTM.DataTypes.BooleanType.True },
                OperationMode = uDTM.DataTypes.OperationMode.ONLINE
            };

            fdtStandardFunctions1.FunctionList.Add(offlineFunction);

            // Links a device-configuration standard function to the offline group through id 1232,
            // mirroring standardFunction1 for the online side.
            StandardFunction standardFunction2 = new StandardFunction()
            {
                Name = "OfflineMenuGroup",
                Help = " text for Configuration",
                FunctionId = 1232, // This should match the fuction id of the functiongroup1
                PrintableStandardFunction = uDTM.DataTypes.BooleanType.False,
                OperationMode = uDTM.DataTypes.OperationMode.OFFLINE,
                Status = new uDTM.Common.DataContracts.Status() { Enabled = uDTM.DataTypes.BooleanType.True },
                ApplicationId = new FdtApplicationId() { ApplicationId = uDTM.DataTypes.FdtApplicationIds.DEVICE_CONFIGURATION }
            };

            // About, id 1230, is device independent and ends up as the only plain function in the
            // external functions list.
            Function aboutFunction = new Function()
            {
                Name = "About",
                Label = "About",
                Help = "Help text for About",
                HasGUI = uDTM.DataTypes.BooleanType.True,
                FunctionId = 1230,
                Resizable = uDTM.DataTypes.BooleanType.True,
                Printable = uDTM.DataTypes.BooleanType.False,
                Status = new uDTM.Common.DataContracts.Status() { Enabled = uDTM.DataTypes.BooleanType.True },
                OperationMode = uDTM.DataTypes.OperationMode.DEVICE_INDEPENDENT
            };

            // Populated the standard function list
            List<StandardFunction> standardFunctions = new List<StandardFunction>() { standardFunction1, standardFunction2 };

            // Add the function group to the dtmFunction list
            functions.FunctionList = new List<Function>();
            functions.FunctionList.Add(aboutFunction);

            // add standard function for online/offline help avilavility for toolbox
            functions.StandardFunctionList = new List<StandardFunction>();
            // Standard functions are added offline first, then online.
            functions.StandardFunctionList.Add(standardFunction2);
            functions.StandardFunctionList.Add(standardFunction1);

            // add standard fucntion to list in
            functions.StandardFunctionsList = new List<StandardFunctions>();
            // The function groups are added in the opposite order, online list first, then offline
            // list.
            functions.StandardFunctionsList.Add(fdtStandardFunctions);
            functions.StandardFunctionsList.Add(fdtStandardFunctions1);

            // set the default function id and the function list
            _DtmFunctions.OfflinedefaultFunctionId = 1232;
            // The defaults equal the group entry ids above: 1231 for online and 1232 for offline.
            _DtmFunctions.OnlinedefaultFunctionId = 1231;
            // Functions is assigned last, after all of its lists have been filled.
            _DtmFunctions.Functions = functions;
        }
        #endregion
    }

    /// <summary>
    /// Static conversion helpers used by OnlineCommunicationChannel. Only HART transaction types
    /// are handled, and any other type converts to null.
    /// </summary>
    internal static class Extension
    {
        #region Convert
        /// <summary>
        /// Copies id, command number, data and device address into a new uDTM HART request. Null or
        /// non-HART input yields null, which BeginTransaction logs as invalid input.
        /// </summary>
        internal static uDTM.Common.DataContracts.TransactionRequest ToDtmTransactionRequest(uDPI.DataTypes.Communication.TransactionRequest transactionRequest)
        {
            if (transactionRequest == null)
            {
                return null;
            }

            if (transactionRequest is uDPI.DataTypes.Communication.HART.HartTransactionRequest)
            {
                uDPI.DataTypes.Communication.HART.HartTransactionRequest dpiHartRequest = transactionRequest as uDPI.DataTypes.Communication.HART.HartTransactionRequest;
                if (null == dpiHartRequest)
                {
                    return null;
                }

                uDTM.Common.DataContracts.HartTransactionRequest dtmHartRequest = new uDTM.Common.DataContracts.HartTransactionRequest();
                dtmHartRequest.Id = dpiHartRequest.Id;
                dtmHartRequest.CommandNumber = dpiHartRequest.CommandNumber;
                dtmHartRequest.CommunicationData = dpiHartRequest.CommunicationData;
                dtmHartRequest.DeviceAddress = dpiHartRequest.DeviceAddress;
                return dtmHartRequest;
            }

            return null;
        }

        /// <summary>
        /// Builds a uDPI HART response from a uDTM HART response, copying field by field. Null or
        /// non-HART input yields null.
        /// </summary>
        internal static uDPI.DataTypes.Communication.TransactionResponse ToDpiTransactionResponse(uDTM.Common.DataContracts.TransactionResponse transactionResponse)
        {

            if (transactionResponse == null)
            {
                return null;
            }

            if (transactionResponse is uDTM.Common.DataContracts.HartTransactionResponse)
            {
                uDTM.Common.DataContracts.HartTransactionResponse dtmHartResponse = transactionResponse as uDTM.Common.DataContracts.HartTransactionResponse;
                if (null == dtmHartResponse)
                {
                    return null;
                }

                uDPI.DataTypes.CommunicationError err = new uDPI.DataTypes.CommunicationError();
                // ErrorInformation is read without a null check, so every HART response passed in
                // must carry it.
                err.Error = transactionResponse.ErrorInformation.Error;
                err.ErrorCode = transactionResponse.ErrorInformation.ErrorCode;
                err.ErrorDescriptor = transactionResponse.ErrorInformation.ErrorDescriptor;

                uDPI.DataTypes.Communication.HART.HartStatus dpiHartStatus = new uDPI.DataTypes.Communication.HART.HartStatus();
                // When Status is null, the result still gets a new HartStatus with default field
                // values instead of null.
                if (dtmHartResponse.Status != null)
                {
                    dpiHartStatus.CommandStatus = dtmHartResponse.Status.CommandStatus;
                    dpiHartStatus.CommunicationStatus = dtmHartResponse.Status.CommunicationStatus;
                    dpiHartStatus.DeviceStatus = dtmHartResponse.Status.DeviceStatus;
                }

                // Create the response
                uDPI.DataTypes.Communication.HART.HartTransactionResponse dpiHartResponse = new uDPI.DataTypes.Communication.HART.HartTransactionResponse();
                dpiHartResponse.Id = dtmHartResponse.Id;
                dpiHartResponse.BurstFrame = dtmHartResponse.BurstFrame;
                dpiHartResponse.CommandNumber = dtmHartResponse.CommandNumber;
                dpiHartResponse.CommunicationData = dtmHartResponse.CommunicationData;
                dpiHartResponse.ErrorInformation = err;
                dpiHartResponse.ServiceError = dtmHartResponse.ServiceError;
                dpiHartResponse.Status = dpiHartStatus;
                return dpiHartResponse;
            }
            return null;
        }

        /// <summary>
        /// Matches the name exactly and case-sensitively. Unknown names, empty strings and null all
        /// fall to the default, INTEGER. For example, "Float" gives FLOAT, but "float" gives
        /// INTEGER.
        /// </summary>
        internal static uDTM.DataTypes.FdtDataType GetFdtDataType(this string dtmDataType)
        {
            switch (dtmDataType)
            {
                case "Bit":
                case "Bool":
                case "Byte":
                    return uDTM.DataTypes.FdtDataType.BINARY;
                case "UInt8":
                case "UInt16":
                case "UInt32":
                case "UInt24":
                    return uDTM.DataTypes.FdtDataType.UNSIGNED;
                case "Int8":
                case "Int16":
                case "Int24":
                case "Int32":
                    return uDTM.DataTypes.FdtDataType.INTEGER;
                case "Float":
                    return uDTM.DataTypes.FdtDataType.FLOAT;
                case "Double":
                    return uDTM.DataTypes.FdtDataType.DOUBLE;
                case "String":
                    return uDTM.DataTypes.FdtDataType.VISIBLESTRING;
                case "Packed":
                    return uDTM.DataTypes.FdtDataType.PACKED;
                case "Time_Value":
                case "Time":
                    return uDTM.DataTypes.FdtDataType.TIME;
                case "Duration":
                    return uDTM.DataTypes.FdtDataType.DURATION;
                case "Date":
                    return uDTM.DataTypes.FdtDataType.DATE;
                case "Date_Time":
                    return uDTM.DataTypes.FdtDataType.DATE_AND_TIME;
                // All four bit string widths map to the same BIT_STRING, so the width is not
                // carried over.
                case "BitString8":
                case "BitString16":
                case "BitString32":
                case "BitString64":
                    return uDTM.DataTypes.FdtDataType.BIT_STRING;
                default:
                    return uDTM.DataTypes.FdtDataType.INTEGER;
            }
        }
        #endregion
    }
}
