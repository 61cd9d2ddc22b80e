/*
 * Checks the Extension helpers that carry HART traffic between the DPI device model's types and
 * the DTM frame's data contracts, and that map package type names to FdtDataType. Requests go from
 * the device model to the frame and responses come back the other way, each keeping its Id,
 * command number and data bytes. Anything that is null or not a HART transaction converts to null.
 */
using System;
using DTMASDXXXX.DTMBO;
using Xunit;
using Dpi = uDPI.DataTypes.Communication.HART;
using Dtm = uDTM.Common.DataContracts;
using uDTM.DataTypes;

namespace DTMASDXXXX.Tests.BusinessObject
{
    public class ExtensionTests
    {
        [Fact]
        public void HartRequestAndResponseCrossBetweenDeviceModelAndFrame()
        {
            Guid id = Guid.NewGuid();
            var request = (Dtm.HartTransactionRequest)Extension.ToDtmTransactionRequest(new Dpi.HartTransactionRequest { Id = id, CommandNumber = 48, CommunicationData = new byte[] { 1, 2 } });
            Assert.Equal(48, request.CommandNumber);
            Assert.Equal(new byte[] { 1, 2 }, request.CommunicationData);
            Assert.Equal(id, request.Id);

            // Besides the data, the response carries the communication error and the HART status
            // across, and the status bytes 5 and 0x40 must arrive unchanged.
            var response = (Dpi.HartTransactionResponse)Extension.ToDpiTransactionResponse(new Dtm.HartTransactionResponse
            {
                Id = id,
                CommandNumber = 48,
                CommunicationData = new byte[] { 9 },
                ErrorInformation = new Dtm.CommunicationError { Error = 2, ErrorDescriptor = "timeout" },
                Status = new Dtm.HartStatus { CommandStatus = 5, DeviceStatus = 0x40 }
            });
            Assert.Equal(new byte[] { 9 }, response.CommunicationData);
            Assert.Equal(5, response.Status.CommandStatus);
            Assert.Equal(0x40, response.Status.DeviceStatus);
            Assert.Equal("timeout", response.ErrorInformation.ErrorDescriptor);
        }

        [Fact]
        public void OnlyHartTransactionsAreConverted()
        {
            // A null request, a base request that is not HART and a base response all give null
            // rather than throwing.
            Assert.Null(Extension.ToDtmTransactionRequest(null));
            Assert.Null(Extension.ToDtmTransactionRequest(new uDPI.DataTypes.Communication.TransactionRequest()));
            Assert.Null(Extension.ToDpiTransactionResponse(new Dtm.TransactionResponse()));
        }

        [Fact]
        public void ResponseWithoutStatusGetsEmptyStatus()
        {
            // With Status left null, the converted response still gets a status object whose
            // CommandStatus is 0.
            var response = (Dpi.HartTransactionResponse)Extension.ToDpiTransactionResponse(new Dtm.HartTransactionResponse { ErrorInformation = new Dtm.CommunicationError() });
            Assert.NotNull(response.Status);
            Assert.Equal(0, response.Status.CommandStatus);
        }

        [Theory]
        [InlineData("Bool", FdtDataType.BINARY)]
        [InlineData("UInt24", FdtDataType.UNSIGNED)]
        [InlineData("Int24", FdtDataType.INTEGER)]
        [InlineData("Float", FdtDataType.FLOAT)]
        [InlineData("Packed", FdtDataType.PACKED)]
        [InlineData("Time_Value", FdtDataType.TIME)]
        [InlineData("Date_Time", FdtDataType.DATE_AND_TIME)]
        [InlineData("BitString16", FdtDataType.BIT_STRING)]
        [InlineData("Unknown", FdtDataType.INTEGER)]
        [InlineData(null, FdtDataType.INTEGER)]
        public void PackageTypeNamesMapToFdtDataTypes(string packageType, FdtDataType expected)
        {
            // GetFdtDataType is an extension on string, so it can be called on null too; null and
            // unknown names both fall back to INTEGER.
            Assert.Equal(expected, packageType.GetFdtDataType());
        }
    }
}
