/*
 * Reports nearby Bluetooth devices through four events, using the default adapter's capabilities
 * to choose between a device watcher and an LE advertisement watcher. Device watcher events are
 * only queued by id; IncomingActionHandler polls that queue, looks each device up again, maps it
 * with FromDeviceInformation, keeps the result in _discoveredDevices and raises
 * OnDeviceDiscovered, OnDeviceUpdated or OnDeviceRemoved. The polling loop lives as long as its
 * watcher is current and _isScanning stays set, which the watcher's Stopped event clears.
 * Advertisements skip the queue and are raised directly as updates. GetBondedDevicesAsync is a
 * separate one-shot query that does not depend on any scan.
 */
namespace SELNOTOR.DeviceCommunication.Discovery.Windows10
{
    using System;
    using Windows.Devices.Bluetooth;
    using Windows.Devices.Bluetooth.Advertisement;
    using Windows.Devices.Enumeration;
    using TELRELOR.DeviceCommunication.Discovery;
    using TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.Discovery;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.Linq;
    using SELNOTOR.DeviceCommunication.Discovery.Windows10.Extensions;

    /// <summary>
    /// Windows 10 Device Discoverer asynchronous implemenation.
    /// </summary>
    public class Windows10DeviceDiscoverer : IDeviceDiscoverer
    {
        /// <summary>
        /// Devices mapped from Added events, keyed by device id; only IncomingActionHandler reads
        /// or changes it, so Updated and Removed act only on ids that were added before.
        /// </summary>
        private readonly Dictionary<String, DiscoveredDevice> _discoveredDevices = new Dictionary<String, DiscoveredDevice>();
        /// <summary>
        /// Pending watcher events, keyed by device id. TryAdd keeps only the first pending event
        /// per id, so a later Added or Updated for the same id is dropped until the first is
        /// processed; a Removed replaces the pending event.
        /// </summary>
        private readonly ConcurrentDictionary<String, (String, DeviceInformationKind, Int32)> _incomingAction = new ConcurrentDictionary<String, (String, DeviceInformationKind, Int32)>();
        /// <summary>
        /// The current device watcher; each start replaces it, and the polling loop stops once it
        /// no longer matches the watcher it captured.
        /// </summary>
        private DeviceWatcher _bluetoothDeviceWatcher;
        /// <summary>
        /// Advertisement watcher, separate from the device watcher; starting one kind of scan does
        /// not stop the other.
        /// </summary>
        private BluetoothLEAdvertisementWatcher _bluetoothLeAdvertisementWatcher;

        /// <summary>
        /// Invoked when a new Device has been discovered
        /// </summary>
        public event EventHandler<DiscoveredDevice> OnDeviceDiscovered;

        /// <summary>
        /// Invoked when a new Device has been removed
        /// </summary>
        public event EventHandler<DiscoveredDevice> OnDeviceRemoved;

        /// <summary>
        /// Invoked when a new Device has been updated
        /// </summary>
        public event EventHandler<DiscoveredDevice> OnDeviceUpdated;

        /// <summary>
        /// Invoked when the scan stopped due to a timeout, cancellation of failure
        /// </summary>
        public event EventHandler<ScanFinishedEventArgs> OnScanFinished;
        /// <summary>
        /// Extra properties requested both by the watcher and by each per-event CreateFromIdAsync
        /// lookup, so the records handed to FromDeviceInformation carry them.
        /// </summary>
        private static readonly List<String> AdditionalProps = new List<String>
        {
            "System.Devices.AepService.ProtocolId",
            "System.Devices.Aep.SignalStrength",
            "System.Devices.Aep.Bluetooth.Le.IsConnectable",
            "System.Devices.Aep.IsConnected",
        };

        /// <summary>
        /// Same key as the list entry above, used to refresh the signal strength on updates and in
        /// the bonded query.
        /// </summary>
        private const String SIGNAL_STRENGTH = "System.Devices.Aep.SignalStrength";
        /// <summary>
        /// The loop handles at most one queued entry per delay, so 50 pending events take at least
        /// 50 × 10 = 500 ms to drain.
        /// </summary>
        private const Int32 INCOMING_HANDLER_DELAY_MS = 10;
        /// <summary>
        /// Set just before a device watcher starts and cleared only by the Stopped event of the
        /// current watcher.
        /// </summary>
        private Boolean _isScanning = false;

        /// <summary>
        /// Gets all scan types the device supports
        /// </summary>
        /// <returns>An task containing a result of all available scan types for this platform</returns>
        public async Task<RequestAvailableScanTypesResult> GetAvailableScanTypesAsync()
        {
            var availableTypes = new List<Int32>();

            // Queried fresh on each call, so the result follows the adapter present at that
            // moment.
            var defaultAdapter = await BluetoothAdapter.GetDefaultAsync();

            // Error code 2 means no adapter, matching ScanForDevicesAsync.
            if (defaultAdapter == null)
            {
                return new RequestAvailableScanTypesResult { ErrorCode = 2, ErrorMessage = "No available Bluetooth Adapter", Success = false };
            }

            if (defaultAdapter.IsClassicSupported)
                availableTypes.Add((Int32)ScanType.BluetoothClassic);

            if (defaultAdapter.IsCentralRoleSupported)
                availableTypes.Add((Int32)ScanType.BluetoothLE);

            // Dual needs both radios. An adapter supporting classic and central role gets five
            // entries: Classic, LE, Dual and the two background types; one with only central role
            // gets three.
            if (defaultAdapter.IsClassicSupported && defaultAdapter.IsCentralRoleSupported)
                availableTypes.Add((Int32)ScanType.Dual);

            // Both background advertisement types depend only on central role support, the same
            // check ScanForDevicesAsync makes for them.
            if (defaultAdapter.IsCentralRoleSupported)
            {
                availableTypes.Add((Int32)ScanType.BluetoothLEAdvertisementBackgroundAcceptAllDevices);
                availableTypes.Add((Int32)ScanType.BluetoothLEAdvertisementBackgroundFilterDevices);
            }

            return new RequestAvailableScanTypesResult { Success = true, AvailableScanTypes = availableTypes };
        }

        /// <summary>
        /// Scans for nearby devices
        /// </summary>
        /// <param name="preferredScanningType">The scan type that the platform will try first to initiate. If the preferred scan type
        /// is not available then another scan type that the platform supports will be used instead.</param>
        /// <returns>The result of the scan for devices operation</returns>
        public async Task<ScanForDevicesResult> ScanForDevicesAsync(Int32 preferredScanningType)
        {
            var defaultAdapter = await BluetoothAdapter.GetDefaultAsync();

            if (defaultAdapter == null)
            {
                return new ScanForDevicesResult { ErrorCode = 2, ErrorMessage = "No available Bluetooth Adapter", Success = false };
            }

            // Error codes: 1 for a type the adapter or this class cannot run, 2 for no adapter, 3
            // for Unknown. Each successful branch reports the scan type it actually started in
            // InitiatedScanType.
            switch (preferredScanningType)
            {
                case (Int32)ScanType.BluetoothClassic:
                    if (!defaultAdapter.IsClassicSupported)
                    {
                        return new ScanForDevicesResult { ErrorCode = 1, ErrorMessage = "Bluetooth Classic not supported", Success = false };
                    }

                    StartBluetoothClassicWatcher();

                    return new ScanForDevicesResult { InitiatedScanType = (Int32)ScanType.BluetoothClassic, Success = true };

                case (Int32)ScanType.BluetoothLE:
                    if (!defaultAdapter.IsCentralRoleSupported)
                    {
                        return new ScanForDevicesResult { ErrorCode = 1, ErrorMessage = "Bluetooth Low Energy not supported", Success = false };
                    }

                    StartBluetoothLeWatcher();

                    return new ScanForDevicesResult { InitiatedScanType = (Int32)ScanType.BluetoothLE, Success = true };

                case (Int32)ScanType.Dual:
                    if (!defaultAdapter.IsClassicSupported || !defaultAdapter.IsCentralRoleSupported)
                    {
                        return new ScanForDevicesResult { ErrorCode = 1, ErrorMessage = "Dual Mode scanning not supported", Success = false };
                    }

                    StartBluetoothDualWatcher();

                    return new ScanForDevicesResult { InitiatedScanType = (Int32)ScanType.Dual, Success = true };

                // Auto tries Dual first, then LE, then Classic, so an adapter with only classic
                // support reports BluetoothClassic.
                case (Int32)ScanType.Auto: // Auto-choose
                    if (defaultAdapter.IsClassicSupported && defaultAdapter.IsCentralRoleSupported)
                    {
                        StartBluetoothDualWatcher();

                        return new ScanForDevicesResult { InitiatedScanType = (Int32)ScanType.Dual, Success = true };
                    }

                    if (defaultAdapter.IsCentralRoleSupported)
                    {
                        StartBluetoothLeWatcher();

                        return new ScanForDevicesResult { InitiatedScanType = (Int32)ScanType.BluetoothLE, Success = true };
                    }

                    if (defaultAdapter.IsClassicSupported)
                    {
                        StartBluetoothClassicWatcher();

                        return new ScanForDevicesResult { InitiatedScanType = (Int32)ScanType.BluetoothClassic, Success = true };
                    }

                    return new ScanForDevicesResult { ErrorCode = 1, ErrorMessage = "No scanning mode supported", Success = false };

                // Both background types share the support check and pass the requested type on,
                // which decides whether advertisements are reported.
                case (Int32)ScanType.BluetoothLEAdvertisementBackgroundAcceptAllDevices:
                case (Int32)ScanType.BluetoothLEAdvertisementBackgroundFilterDevices:
                    if (!defaultAdapter.IsCentralRoleSupported)
                    {
                        return new ScanForDevicesResult { ErrorCode = 1, ErrorMessage = "Bluetooth Low Energy not supported", Success = false };
                    }

                    StartLeAdvertisementWatcher(preferredScanningType);

                    return new ScanForDevicesResult { InitiatedScanType = preferredScanningType, Success = true };

                case (Int32)ScanType.Unknown:
                    return new ScanForDevicesResult { ErrorCode = 3, ErrorMessage = "Unknown error", Success = false };

                // Any value not matched above, including out-of-range integers, fails without
                // starting a watcher.
                default:
                    return new ScanForDevicesResult { ErrorCode = 1, ErrorMessage = $"Unsupported scan type: {preferredScanningType}", Success = false };
            }
        }

        /// <summary>
        /// Stops a nearby device scan
        /// </summary>
        /// <returns></returns>
        public async Task<StopScanForDevicesResult> StopScanForDevicesAsync()
        {
            // True when there is no device watcher or it is neither started nor finished
            // enumerating.
            Boolean deviceWatcherNotRunning = _bluetoothDeviceWatcher == null
                                           || (_bluetoothDeviceWatcher.Status != DeviceWatcherStatus.Started
                                               && _bluetoothDeviceWatcher.Status != DeviceWatcherStatus.EnumerationCompleted);

            // The advertisement watcher counts as running only in the Started state.
            Boolean leWatcherNotStarted = _bluetoothLeAdvertisementWatcher == null
                                          || _bluetoothLeAdvertisementWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Started;

            // Fails with code 1 only when neither watcher is running; if either runs, both stop
            // calls are made.
            if (deviceWatcherNotRunning && leWatcherNotStarted)
                return new StopScanForDevicesResult() { Success = false, ErrorMessage = "Cannot stop: Scan not in progress", ErrorCode = 1 };

            // Each watcher that actually stops raises OnScanFinished through its own Stopped
            // handler, and the device watcher's Stopped also clears _isScanning, which ends the
            // polling loop.
            this.StopDeviceWatcher(this._bluetoothDeviceWatcher);
            this._bluetoothLeAdvertisementWatcher?.Stop();

            return new StopScanForDevicesResult() { Success = true };
        }

        /// <summary>
        /// Returns early when there is no watcher or it is already stopping or stopped; otherwise
        /// it calls Stop.
        /// </summary>
        private void StopDeviceWatcher(DeviceWatcher watcher)
        {
            if (watcher == null)
                return;

            if (watcher.Status == DeviceWatcherStatus.Stopping
                || watcher.Status == DeviceWatcherStatus.Stopped)
            {
                return;
            }

            watcher.Stop();
        }

        /// <summary>
        /// The LE, classic and dual starters differ only in the selectors they pass; each selects
        /// devices by the Disconnected connection status.
        /// </summary>
        private void StartBluetoothLeWatcher()
        {
            this.StartBluetoothDeviceWatcher(
                new List<string>() { BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected) }
            );
        }

        private void StartBluetoothClassicWatcher()
        {
            this.StartBluetoothDeviceWatcher(
                new List<string>() { BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected) }
            );
        }

        /// <summary>
        /// Two selectors are joined by buildAQSFilter into one OR query, so a single watcher
        /// reports both LE and classic devices.
        /// </summary>
        private void StartBluetoothDualWatcher()
        {
            this.StartBluetoothDeviceWatcher(
                new List<string>()
                {
                    BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected),
                    BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Disconnected)
                }
            );
        }

        private void StartLeAdvertisementWatcher(Int32 preferredScanType)
        {
            // A started advertisement watcher is stopped before the field is overwritten, so its
            // Stopped handler still raises OnScanFinished.
            if (_bluetoothLeAdvertisementWatcher != null && _bluetoothLeAdvertisementWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                _bluetoothLeAdvertisementWatcher.Stop();

            _bluetoothLeAdvertisementWatcher = new BluetoothLEAdvertisementWatcher();
            _bluetoothLeAdvertisementWatcher.Stopped += (sender, args) => this.OnScanFinished?.Invoke(sender, new ScanFinishedEventArgs()); ;

            // Only AcceptAllDevices attaches the Received handler; with FilterDevices the watcher
            // starts with just the Stopped handler attached here.
            if (preferredScanType == (Int32)ScanType.BluetoothLEAdvertisementBackgroundAcceptAllDevices)
                _bluetoothLeAdvertisementWatcher.Received += this.LeAdvertisementReceived;

            _bluetoothLeAdvertisementWatcher.Start();
        }

        private void LeAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs advertisement)
        {
            // The id is the 64-bit address formatted as uppercase hexadecimal without padding, so
            // an address of 255 gives "FF"; it differs from the record ids the device watcher
            // uses.
            var device = new DiscoveredDevice
            {
                Id = advertisement.BluetoothAddress.ToString("X"),
                Name = advertisement.Advertisement.LocalName,
                Bonded = false,
                Connected = false,
                ConnectionType = (Int32)TELRELOR_CONSOLE_SCHEMA.DeviceCommunication.ConnectionType.BluetoothLE,
                SignalStrength = advertisement.RawSignalStrengthInDBm
            };

            // Advertisements are raised as updates only and are never stored in
            // _discoveredDevices, so they are neither discovered nor removed.
            this.OnDeviceUpdated?.Invoke(this, device);
        }

        private void StartBluetoothDeviceWatcher(List<String> AQSFilters)
        {
            // A running watcher is stopped before it is replaced. Its handlers stay attached, but
            // its Stopped event no longer clears the scanning flag of the new one.
            this.StopDeviceWatcher(this._bluetoothDeviceWatcher);

            // The combined AQS query and AdditionalProps decide which devices the watcher reports
            // and which properties their records carry.
            this._bluetoothDeviceWatcher = DeviceInformation.CreateWatcher(this.buildAQSFilter(AQSFilters), AdditionalProps);

            _bluetoothDeviceWatcher.EnumerationCompleted += (sender, args) =>
            {
            };

            // The sender passed on is the watcher, not this discoverer.
            _bluetoothDeviceWatcher.Stopped += (sender, args) => this.OnScanFinished?.Invoke(sender, new ScanFinishedEventArgs());

            // Watcher handlers only enqueue an id, its kind and an action; lookup, mapping and
            // event raising all happen later in IncomingActionHandler.
            _bluetoothDeviceWatcher.Added += (sender, args) =>
            {
                if (args == null)
                    return;

                _incomingAction.TryAdd(args.Id, (args.Id, args.Kind, (Int32)HandlerAction.Added));
            };

            _bluetoothDeviceWatcher.Updated += (sender, args) =>
            {
                if (args == null)
                    return;

                _incomingAction.TryAdd(args.Id, (args.Id, args.Kind, (Int32)HandlerAction.Updated));
            };

            _bluetoothDeviceWatcher.Removed += (sender, args) =>
            {
                if (args == null)
                    return;

                // The indexer overwrites any pending entry: if Added is still queued when Removed
                // arrives, the device is never mapped, and Removed then finds nothing stored and
                // raises no event.
                _incomingAction[args.Id] = (args.Id, args.Kind, (Int32)HandlerAction.Removed);
            };

            _bluetoothDeviceWatcher.Stopped += (sender, args) =>
            {
                // Only the current watcher's Stopped ends scanning; a replaced watcher's Stopped
                // leaves the flag of the new scan alone.
                if (sender == this._bluetoothDeviceWatcher)
                    this._isScanning = false;
            };

            // The flag must be set before the loop starts, or its first condition check would end
            // it at once.
            this._isScanning = true;
            // Drops entries still queued from a previous watcher, so they are not handled under
            // the new scan.
            _incomingAction.Clear();

            // This is fire-and-forget async void. It runs until a Stopped event clears the
            // scanning flag or a new watcher replaces its own, and an exception thrown inside it
            // is not observed by the caller.
            this.IncomingActionHandler();
            // The loop runs synchronously up to its first await, capturing the new watcher before
            // Start, so no event can be lost to a loop that has not yet begun.
            this._bluetoothDeviceWatcher.Start();
        }

        private async void IncomingActionHandler()
        {
            // Captured once; when a new scan replaces the field, this loop ends at its next check
            // and the new scan's loop takes over.
            var watcher = this._bluetoothDeviceWatcher;
            while (this._isScanning && watcher == this._bluetoothDeviceWatcher)
            {
                // Delays on every pass, even when the queue is empty, so the loop polls every 10
                // ms for as long as it runs.
                await Task.Delay(INCOMING_HANDLER_DELAY_MS);

                if (_incomingAction.Count == 0)
                    continue;

                // ConcurrentDictionary enumeration has no defined order, so entries for different
                // ids are not necessarily handled in arrival order.
                var entry = _incomingAction.Keys.FirstOrDefault();
                var success = _incomingAction.TryRemove(entry, out var actionData);

                // Skips the pass if the entry is gone by the time it is removed, for example after
                // a Clear from a new scan.
                if (!success)
                    continue;

                var (id, kind, action) = actionData;
                // A removed device is not looked up: its record may be gone.
                var deviceInformation = action == (Int32)HandlerAction.Removed ? null : await DeviceInformation.CreateFromIdAsync(id, AdditionalProps, kind);

                switch (action)
                {
                    case (Int32)HandlerAction.Added:
                        {
                            // Mapping awaits a second lookup inside FromDeviceInformation, so each
                            // Added costs two device queries.
                            var device = await new DiscoveredDevice().FromDeviceInformation(deviceInformation);

                            // An id added again overwrites the stored device and raises
                            // OnDeviceDiscovered a second time.
                            this._discoveredDevices[id] = device;
                            this.OnDeviceDiscovered?.Invoke(this, device);

                            break;
                        }
                    case (Int32)HandlerAction.Updated:
                        {
                            // An update for an id with no stored device is ignored, for example
                            // one that arrives before its Added has been handled.
                            var storedDeviceFound = this._discoveredDevices.TryGetValue(id, out var storedDevice);

                            if (!storedDeviceFound)
                                break;

                            // A refreshed record without a signal strength reads 0, as when a
                            // device is added.
                            storedDevice.SignalStrength = deviceInformation.Properties[SIGNAL_STRENGTH] as Int32? ?? 0;

                            // Only the signal strength is refreshed; name, bond and connection
                            // state keep the values set at Added. Subscribers get the stored
                            // instance itself, so any reference they hold sees the new value.
                            this.OnDeviceUpdated?.Invoke(this, storedDevice);
                            break;
                        }
                    case (Int32)HandlerAction.Removed:
                        {
                            // Removing an id that was never added raises nothing.
                            var storedDeviceFound = this._discoveredDevices.TryGetValue(id, out var storedDevice);

                            if (!storedDeviceFound)
                                break;

                            // The removal event carries the device as last stored, with the values
                            // it had before removal.
                            this._discoveredDevices.Remove(id);
                            this.OnDeviceRemoved?.Invoke(this, storedDevice);

                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Joins selectors into one AQS query: one filter is returned as is, and ["A", "B"] becomes
        /// "(A) OR (B)".
        /// </summary>
        private String buildAQSFilter(List<String> aqsFilters)
        {
            // With no filters it returns String.Empty.
            if (aqsFilters.Count == 0)
                return String.Empty;

            if (aqsFilters.Count == 1)
                return aqsFilters[0];

            // Each selector is wrapped in parentheses so its own operators stay grouped when
            // joined with OR.
            var resultAqsFilter = $"({aqsFilters[0]})";

            for (var i = 1; i < aqsFilters.Count; ++i)
                resultAqsFilter += $" OR ({aqsFilters[i]})";

            return resultAqsFilter;
        }

        /// <summary>
        /// Gets all bonded devices from the device
        /// </summary>
        /// <returns></returns>
        public async Task<List<DiscoveredDevice>> GetBondedDevicesAsync()
        {
            // Selects paired LE devices or paired classic devices, whatever their connection
            // state.
            var AQSFilters = new List<String>
            {
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
                BluetoothDevice.GetDeviceSelectorFromPairingState(true),
            };

            // Only ProtocolId, signal strength and IsConnected are requested here.
            var pairedDevices = await DeviceInformation.FindAllAsync(this.buildAQSFilter(AQSFilters), new List<String>()
            {
                "System.Devices.AepService.ProtocolId",
                SIGNAL_STRENGTH,
                "System.Devices.Aep.IsConnected"
            });

            // Built by a single FindAllAsync query, independent of any running scan or of
            // _discoveredDevices.
            var bondedDevices = new List<DiscoveredDevice>();

            foreach (var deviceInformation in pairedDevices)
            {
                // Devices are mapped one after another, each awaiting its own extra lookup inside
                // FromDeviceInformation.
                var deviceEntry = await new DiscoveredDevice().FromDeviceInformation(deviceInformation);

                // Bonded is set to true whatever Pairing.IsPaired returned during mapping, since
                // the query already selected paired devices.
                deviceEntry.Bonded = true;

                bondedDevices.Add(deviceEntry);
            }

            return bondedDevices;
        }
    }
}
