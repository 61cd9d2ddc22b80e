/*
 * Builds the request bytes for a HART write command whose request fields may be only partly
 * supplied by the caller. Pack walks the transaction's request parameters, fills each from a
 * matching write specifier or else queues it for a read, fetches the queued ones from the device
 * through the HART data source, stores the reply parameters and then calls PackData. Any missing
 * prerequisite along this path makes Pack return null instead of a byte array.
 */
namespace DTMASDXXXX.BL
{
    using uDPI.Configuration;
    using uDPI.DataAccess;
    using uDPI.DataTypes;
    using uDPI.DataTypes.DataValues;
    using uDPI.HART;
    using uDPI.Log;

    public class OperationalCommand : HartCommand
    {
        public OperationalCommand(IDataSource dataSource, HartCommandDefinition tag, HartCommandConfiguration config, ILogger logger)
            : base(dataSource, tag, config, logger)
        {
        }

        public override byte[] Pack(IConfigurationElement transaction, DpiList<WriteSpecifier> writeSpecifiers)
        {
            // A null transaction is logged and yields null; the other null returns below are
            // silent.
            if (transaction == null)
            {
                this._Log.Error("OperationalCommand::Pack:Failed. No transaction is available to pack the data.");
                return null;
            }

            // When the base check finds no write requested for this transaction and these
            // specifiers, no bytes are produced.
            if (!base.IsWriteTransactionRequested(transaction, writeSpecifiers))
            {
                return null;
            }

            DpiList<ReadSpecifier> parametersToRead = new DpiList<ReadSpecifier>();
            DpiList<uDPI.Core.Parameter> requestParameters = this._Configuration.GetRequestParameters(transaction);

            if (requestParameters.Count > 0)
            {
                foreach (var parameter in requestParameters)
                {
                    if (parameter == null)
                    {
                        continue;
                    }

                    // Check values is any exist for configuration parameters.
                    // If not found create a read specifier to read value from the device.
                    object value = null;
                    // Matching uses string Equals, so the names must agree exactly, including
                    // case.
                    WriteSpecifier ws = writeSpecifiers.Find(W => W.Name.Equals(parameter.Name));
                    if (ws != null)
                    {
                        value = ws.GetValue();
                    }
                    else
                    {
                        parametersToRead.Add(new ReadSpecifier(parameter.Name));
                    }

                    if (value != null)
                    {
                        parameter.Value = value;
                    }

                    // Every non-null parameter joins the requests, whether its value came from the
                    // caller or is still to be read.
                    this._Requests.Add(parameter);
                }
            }

            // A read is needed only when some parameter had no write specifier; a missing or
            // non-HART data source, or a null read result, then aborts packing.
            if (parametersToRead.Count > 0)
            {
                if (this._DataSource == null)
                {
                    return null;
                }

                HartDataSource hartDataSource = this._DataSource as HartDataSource;
                if (hartDataSource == null)
                {
                    return null;
                }

                DpiList<ReadResult> valuesfromDevice = hartDataSource.Read(parametersToRead);
                if (valuesfromDevice == null)
                {
                    return null;
                }


                // Read results are matched to the requests by name; a request with no matching
                // result keeps the value it already had.
                foreach (uDPI.Core.Parameter request in this._Requests)
                {
                    if (request == null)
                    {
                        continue;
                    }

                    ReadResult value = valuesfromDevice.Find(R => R.Name.Equals(request.Name));
                    if (value != null)
                    {
                        request.Value = value.GetValue();
                    }
                }
            }

            // The reply parameters are taken from the configuration before packing.
            this._Responses = this._Configuration.GetReplyParameters(transaction);

            return this.PackData();
        }
    }
}
