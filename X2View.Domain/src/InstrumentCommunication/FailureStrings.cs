/*
 * Turns a connection Failure into the localized message to show, taking every text from the
 * Strings resource class. Only AlreadyConnected also depends on the link type, the instrument
 * state and the connection mode.
 */
using X2View.Language;

namespace X2View.Domain.InstrumentCommunication
{
    public static class FailureStrings
    {
        public static string GetString(Failure failure, ConnectionType connectionType, InstrumentStates state,
            ConnectionMode mode)
        {
            switch (failure)
            {
                case Failure.ScanningProcessTimedout:
                    return Strings.Bluetooth_Error_Scanning_Timedout;

                case Failure.AlreadyConnected:
                    return HandleAlreadyConnectedError(connectionType, state, mode);

                case Failure.BaseUnitNotCompatibleWithX2View:
                    return Strings.X2Controller_OnInitCompleted_Base_unit_not_compatible_with_X2_View;

                case Failure.BaseunitConnectedOtherPcBth:
                    return Strings.Bluetooth_Error_BaseUnit_Connected_Other_PC_By_BTH;

                case Failure.BaseunitDistantOrAdapterNotAttached:
                    return Strings.Bluetooth_Error_BaseUnit_Distant_Or_Adapter_Not_Attached;

                case Failure.BluetoothErrorConnectionFailedUnknownReason:
                    return Strings.Bluetooth_Error_Connection_Failed_Unknown_Reason;

                case Failure.ConnectionFailUnknownReason:
                    return Strings.X2Controller_base_unit_connect_fail;

                // Any failure not listed, including values added later, falls back to the
                // undefined-error text.
                default:
                    return Strings.Bluetooth_Error_Undefined;
            }
        }

        /// <summary>
        /// An AlreadyConnected error while already connected over Bluetooth yields an empty string.
        /// Otherwise the result is the other-PC-by-USB text outside Ethernet mode and the Ethernet
        /// other-PC text in Ethernet mode.
        /// </summary>
        private static string HandleAlreadyConnectedError(ConnectionType connectionType, InstrumentStates state,
            ConnectionMode mode)
        {
            if (state == InstrumentStates.Connected && connectionType == ConnectionType.Bluetooth)
            {
                return string.Empty;
            }

            return mode != ConnectionMode.Ethernet ? Strings.Bluetooth_Error_BaseUnit_Connected_Other_PC_By_USB : Strings.Ethernet_Error_BaseUnit_Connected_Other_PC;
        }
    }
}
