/*
 * Pairs and unpairs a Bluetooth device with Windows, given its address as a hexadecimal string and
 * a connection type in which 1 selects classic Bluetooth and 2 selects Bluetooth LE. Both public
 * methods parse the address, resolve the device and report the outcome as a PairingResult whose
 * ErrorCode is 1 on every failure. Pairing goes through PairDevice, which attaches a PIN handler
 * for that connection type before requesting the pairing. Unpairing retries at a fixed interval
 * until Windows reports the device unpaired.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth;
using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Connection;
using System.Globalization;

namespace SELNOTOR.DeviceCommunication.Connection.Pairing.Windows10
{
    public static class Windows10DevicePairing
    {
        /// <summary>
        /// Succeeds when Windows reports the device as newly paired or already paired;
        /// getBTLEPinFunc is consulted only for LE devices that ask for a PIN, and it receives the
        /// address re-encoded as hex.
        /// </summary>
        public static async Task<PairingResult> PairDeviceAsync(string addressString, int connectionType, Func<string, string> getBTLEPinFunc)
        {
            // The address is read as hex with no prefix, so "1A2B" gives 6699; an empty string, a
            // non-hex string or one too long for 64 bits fails here, before any Bluetooth call.
            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out ulong address))
            {
                return new PairingResult() { Success = false, ErrorMessage = "Could not parse address [" + addressString + "]", ErrorCode = 1 };
            }

            switch (connectionType)
            {
                case 1:
                    {
                        // Null when no classic device is found at this address; the null flows
                        // through PairDevice and ends in the failure branch below.
                        var btClassicDevice = await BluetoothDevice.FromBluetoothAddressAsync(address);

                        var resultSPP = await PairDevice(btClassicDevice?.DeviceInformation, DevicePairingKinds.ProvidePin, (pairing, eventArgs) =>
                        {
                            // Every request for the classic device is answered with the same fixed
                            // PIN, whatever pairing kind it carries.
                            eventArgs.Accept("0000");
                        });

                        if (resultSPP?.Status == DevicePairingResultStatus.Paired || resultSPP?.Status == DevicePairingResultStatus.AlreadyPaired)
                        {
                            return new PairingResult() { Success = true };
                        }
                        else
                        {
                            // When PairDevice returned null, the status formats as an empty
                            // string, so the message ends in "()".
                            return new PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = String.Format("Could not pair the device. Try pairing from settings({0})", resultSPP?.Status) };
                        }
                    }
                case 2:
                    {
                        var bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);

                        var result = await PairDevice(bluetoothLeDevice?.DeviceInformation, DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch, async (pairing, eventArgs) =>
                        {
                            // Every branch except default accepts the request; in the default
                            // branch nothing is accepted, so the pairing cannot complete with that
                            // kind.
                            switch (eventArgs.PairingKind)
                            {
                                case DevicePairingKinds.DisplayPin:
                                    {
                                        System.Console.WriteLine("Display pin... not supported");
                                        eventArgs.Accept();
                                        break;
                                    }
                                case DevicePairingKinds.ConfirmPinMatch:
                                    {
                                        System.Console.WriteLine("Confirm Pin Match.");
                                        // The PIN is only written to the console and is accepted
                                        // without being compared to anything.
                                        System.Console.WriteLine(eventArgs.Pin);
                                        eventArgs.Accept();
                                        break;
                                    }
                                case DevicePairingKinds.ProvidePin:
                                    {
                                        System.Console.WriteLine("Provide Pin.");
                                        // ToString("X") yields uppercase hex without leading
                                        // zeros, so an input of "0a1b" reaches the callback as
                                        // "A1B" rather than as the original string.
                                        string pin = getBTLEPinFunc(address.ToString("X"));
                                        eventArgs.Accept(pin);
                                        break;
                                    }
                                case DevicePairingKinds.ConfirmOnly:
                                    {
                                        System.Console.WriteLine("Confirm Only.");
                                        eventArgs.Accept();
                                        break;
                                    }
                                default:
                                    {
                                        System.Console.WriteLine(String.Format("Unknown pairing kind: {0}. Pairing cannot continue.", eventArgs.PairingKind));
                                        break;
                                    }
                            }
                        });


                        if (result?.Status == DevicePairingResultStatus.Paired || result?.Status == DevicePairingResultStatus.AlreadyPaired)
                        {
                            return new PairingResult() { Success = true };
                        }
                        else
                        {
                            return new PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Could not pair the device. Try pairing from settings." };
                        }
                    }
                default:
                    {
                        return new PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Unknown connection type. Cannot pair." };
                    }
            }
        }

        /// <summary>
        /// Subscribes the handler and asks for an encrypted, authenticated pairing; returns null if
        /// there is no device or PairAsync throws.
        /// </summary>
        private static async Task<DevicePairingResult> PairDevice(
        DeviceInformation device,
        DevicePairingKinds acceptedpairingKinds,
        Windows.Foundation.TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> onPairRequestHandler)
        {
            if (device == null)
                return null;
            var customPairing = device.Pairing.Custom;

            // The handler has to be attached before PairAsync, because Windows raises
            // PairingRequested while that call is in progress.
            customPairing.PairingRequested += onPairRequestHandler;

            try
            {
                // EncryptionAndAuthentication asks Windows for an encrypted, authenticated link;
                // callers treat a null from the catch below like any status other than Paired or
                // AlreadyPaired.
                return await device.Pairing.Custom.PairAsync(acceptedpairingKinds, DevicePairingProtectionLevel.EncryptionAndAuthentication);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Succeeds when the device ends up unpaired, including when it was never paired; a device
        /// that cannot be found at this address counts as a failure.
        /// </summary>
        public static async Task<PairingResult> UnpairAsync(string addressString, int connectionType)
        {
            if (!ulong.TryParse(addressString, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out ulong address))
            {
                return new PairingResult() { Success = false, ErrorMessage = "Could not parse address [" + addressString + "]", ErrorCode = 1 };
            }

            DeviceInformation deviceInfo;
            switch (connectionType)
            {
                case 1:
                    {
                        var btClassicDevice = await BluetoothDevice.FromBluetoothAddressAsync(address);
                        deviceInfo = btClassicDevice?.DeviceInformation;
                        break;
                    }
                case 2:
                    {
                        var btLEDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
                        deviceInfo = btLEDevice?.DeviceInformation;
                        break;
                    }
                default:
                    {
                        return new PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Unsupported connection type. Cannot pair." };
                    }
            }

            if (deviceInfo == null)
            {
                return new PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = "Could not find the device. Cannot unpair." };
            }

            // A device that is not paired is reported as a success without calling Windows at all.
            if (!deviceInfo.Pairing.IsPaired)
            {
                return new PairingResult() { Success = true };
            }

            DeviceUnpairingResult unpairingResult;
            // Counts retries only; the first UnpairAsync call below is not counted, so up to six
            // calls are made in total.
            uint attemptCount = 0;
            unpairingResult = await deviceInfo.Pairing.UnpairAsync();

            // After each failed status the method waits 2000 ms and tries again; in the worst case
            // five waits add about 10 seconds before it gives up.
            while (attemptCount < 5)
            {
                if (unpairingResult.Status == DeviceUnpairingResultStatus.Unpaired)
                    return new PairingResult() { Success = true };
                attemptCount++;
                await Task.Delay(2000);
                unpairingResult = await deviceInfo.Pairing.UnpairAsync();
            }
            // This check is needed because the loop exits straight after the fifth retry without
            // testing that retry's status.
            if (unpairingResult.Status == DeviceUnpairingResultStatus.Unpaired)
                return new PairingResult() { Success = true };
            // The message names the last status Windows returned.
            return new PairingResult() { Success = false, ErrorCode = 1, ErrorMessage = String.Format("Could not unpair:{0}", unpairingResult.Status) };
        }
    }
}
