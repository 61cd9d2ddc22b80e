using System.Linq;

namespace DTMASDXXXX.BL
{
    using System;
    using uDPI.DataAccess;
    using uDPI.Configuration;
    using uDPI.Core;
    using uDPI.Delegates;
    using uDPI.HART;
    using uDPI.DataTypes;
    using uDPI.Log;

    /// <summary>
    /// Represents the command 3 class
    /// </summary>
    public class OperationalCommand : HartCommand
    {        
        /// <summary>
        ///  Command 3 - constructor
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="tag"></param>
        /// <param name="config"></param>
        /// <param name="logger"></param>
        public OperationalCommand(IDataSource dataSource, HartCommandDefinition tag, HartCommandConfiguration config, ILogger logger)
            : base(dataSource, tag, config, logger)
        {
        }      

        /// <summary>
        /// Packs the supplied specifier in to HART frame
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="writeSpecifiers"></param>
        public override byte[] Pack(IConfigurationElement transaction, DpiList<WriteSpecifier> writeSpecifiers)
        {
            // A null transaction falls through to the error log at the end. Every other early exit
            // in this method returns null without logging.
            if (transaction != null)
            {
                // Returns null when this command is not part of the requested write, so no frame
                // is built for it.
                if (!IsWriteTransactionRequested(transaction, writeSpecifiers))
                {
                    return null;
                }
                DpiList<ReadSpecifier> readSpecifiers = new DpiList<ReadSpecifier>();
                // Get all request parameters
                DpiList<Parameter> requestparameters = _Configuration.GetRequestParameters(transaction);
                if (requestparameters.Count > 0)
                {
                    foreach (Parameter parameter in requestparameters)
                    {
                        if (parameter != null)
                        {
                            object value = null;
                            // Get the value from configuration specifiers, else read from device
                            WriteSpecifier configSpecifier = writeSpecifiers.Find(W => W.Name.Equals(parameter.Name));
                            // A specifier supplies the value directly, and a parameter without one
                            // is queued for a device read. A matching specifier whose value is
                            // null is not queued, so the parameter keeps whatever value it already
                            // held.
                            if (configSpecifier != null)
                            {
                                value = configSpecifier.GetValue();
                            }
                            else
                            {
                                readSpecifiers.Add(new ReadSpecifier(parameter.Name));
                            }
                            if (value != null)
                            {
                                parameter.Value = value;
                            }
                            // Every non-null parameter is added in configuration order, including
                            // ones still waiting for a device value, so the read loop below can
                            // fill them in place.
                            _Requests.Add(parameter);
                        }
                    }
                }
                
                // The device is read only when at least one request parameter had no specifier.
                // Otherwise packing needs no extra round trip.
                if (readSpecifiers.Count > 0)
                {
                    // Without a data source the queued values cannot be fetched, so no frame is
                    // built.
                    if (_DataSource == null)
                    {
                        return null;
                    }
                    HartDataSource dataSource = _DataSource as HartDataSource;
                    // Reading needs a HartDataSource. Any other data source type also yields no
                    // frame.
                    if(dataSource==null)
                    {
                        return null;
                    }
                    // Read the given read specifiers.                    
                    DpiList<ReadResult> readResults = dataSource.Read(readSpecifiers);
                    // A null result means the whole read failed. No frame is packed.
                    if (readResults == null)
                    {
                        return null;
                    }
                    // Individual missing results are tolerated here, and the parameter keeps its
                    // previous value. The command 198 write path instead aborts on any missing
                    // item.
                    foreach (Parameter request in _Requests)
                    {
                        if (request != null)
                        {
                            ReadResult readResult = readResults.Find(R => R.Name.Equals(request.Name));
                            if (readResult != null)
                            {
                                request.Value = readResult.GetValue();
                            }
                        }
                    }                    
                }                
                // Get all the response parameters and update the responses to parse
                _Responses = _Configuration.GetReplyParameters(transaction);
                // Pack the write data in to command.
                return PackData();
            }
            _Log.Error("OperationalCommand::Pack:Failed. No transaction is available to pack the data.", LogType.FileOnly);
            return null;
        }
    }

    /// <summary>
    /// Command 198-Read/Write simulation(Sub Operation Code) and Command 198 - initiate simulation (Sub operation code) pack helper
    /// </summary>
    public class SubOperationCommand : HartCommand
    {
        /// <summary>
        /// Value placed in the privitec_sub_operation request parameter to choose a read (0) or a
        /// write (1) of command 198.
        /// </summary>
        private const Byte ReadOperation = 0;
        private const Byte WriteOperation = 1;
        
        /// <summary>
        /// Command 198 - constructor
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="tag"></param>
        /// <param name="config"></param>
        /// <param name="logger"></param>
        public SubOperationCommand(IDataSource dataSource, HartCommandDefinition tag, HartCommandConfiguration config, ILogger logger)
            : base(dataSource, tag, config, logger)
        {

        }

        /// <summary>
        /// Packs the supplied specifier in to HART frame for command-198 to read
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="readSpecifiers"></param>
        public override byte[] Pack(IConfigurationElement transaction, DpiList<ReadSpecifier> readSpecifiers)
        {
            if (transaction != null)
            {
                // Returns null when this command is not part of the requested read.
                if (!IsReadTransactionRequested(transaction, readSpecifiers))
                {
                    return null;
                }
                // Get all the response parameters and update the responses to parse
                _Responses = _Configuration.GetReplyParameters(transaction);
                // For a read, only the sub-operation parameter goes into the frame. All other
                // request parameters of the transaction are left out.
                DpiList<Parameter> requests = new DpiList<Parameter>();
                // Get all the request parameters and update the read sub-operation code.
                DpiList<Parameter> requestParameters = _Configuration.GetRequestParameters(transaction);
                foreach (Parameter parameter in requestParameters)
                {
                    // If the configuration has no privitec_sub_operation parameter, the request list
                    // stays empty and PackData gets nothing to pack.
                    if ((parameter != null) && (parameter.Name == "privitec_sub_operation"))
                    {
                        parameter.Value = ReadOperation;
                        requests.Add(parameter);
                    }
                }
                // Update the request parameters, so the packing will take place on these parameters at MultiFrameCommand level.
                _Requests = requests;
                // Pack the data in to command-198.
                return PackData();
            }
            _Log.Error("SubOperationCommand::Pack:Failed. No transaction is available to pack the data.", LogType.FileOnly);
            return null;
        }

        /// <summary>
        /// Packs the specifiers with requests in to HART frame for command-198 to write.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="writeSpecifiers"></param>
        public override byte[] Pack(IConfigurationElement transaction, DpiList<WriteSpecifier> writeSpecifiers)
        {
            if (transaction != null)
            {
                // Returns null when this command is not part of the requested write.
                if (!IsWriteTransactionRequested(transaction, writeSpecifiers))
                {
                    return null;
                }
                DpiList<ReadSpecifier> readSpecifiers = new DpiList<ReadSpecifier>();
                // Get all the request parameters and update the write sub-proper code.
                DpiList<Parameter> requestParameters = _Configuration.GetRequestParameters(transaction);
                foreach (Parameter parameter in requestParameters)
                {
                    if (parameter != null)
                    {
                        // The sub-operation code is always forced to WriteOperation. It is never
                        // taken from a specifier or from the device.
                        if(parameter.Name=="privitec_sub_operation")
                        {
                            parameter.Value = WriteOperation;
                            continue;
                        }
                        // Get the value from configuration specifiers, else read from device
                        WriteSpecifier configSpecifier = writeSpecifiers.Find(W => W.Name.Equals(parameter.Name));
                        // Unlike command 3, a specifier with a null value counts as absent, so the
                        // value is read from the device instead.
                        if (configSpecifier != null && configSpecifier.GetValue()!=null)
                        {
                            parameter.Value = configSpecifier.GetValue();
                        }
                        else
                        {
                            readSpecifiers.Add(new ReadSpecifier(parameter.Name));
                        }
                    }
                }

                // The device is read only for parameters that no specifier filled.
                if (readSpecifiers.Count > 0)
                {
                    // A null _DataSource also fails this cast, so one check covers both cases.
                    HartDataSource dataSource = _DataSource as HartDataSource;
                    if (dataSource == null)
                    {
                        return null;
                    }
                    // Read other write request parameters.
                    DpiList<ReadResult> readResults = dataSource.Read(readSpecifiers);
                    if (readResults == null)
                    {
                        _Log.Error("SubOperationCommand::Pack:Failed to read the request items of command " + CommandNumber.ToString(), LogType.FileOnly);
                        return null;
                    }
                    // Update the other write request parameters.
                    foreach (ReadSpecifier readSpecifier in readSpecifiers)
                    {
                        // Every queued name must come back with a good status and match a request
                        // parameter. A single missing or bad item aborts the whole pack, so no
                        // frame goes out with an unfilled value.
                        ReadResult result = readResults.Find(R => R.Name.Equals(readSpecifier.Name));
                        Parameter parameter = requestParameters.Find(R => R != null && R.Name.Equals(readSpecifier.Name));
                        if (result == null || result.IsStatusBad() || parameter == null)
                        {
                            _Log.Error("SubOperationCommand::Pack:Request item is not available : " + readSpecifier.Name, LogType.FileOnly);
                            return null;
                        }
                        parameter.Value = result.GetValue();
                    }
                }
                // Update the request parameters, so the packing will take place on these parameters at MultiFrameCommand level.
                _Requests = requestParameters;
                // Get all the response parameters and update the responses to parse
                _Responses = _Configuration.GetReplyParameters(transaction);
                // Pack the data in to command-198.
                return PackData();
            }
            _Log.Error("SubOperationCommand::Pack:Failed. No transaction is available to pack the data.", LogType.FileOnly);
            return null;
        }
    }
}
