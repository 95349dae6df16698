/*
 * Tracks FIDO2 authenticators reported by device enumerators and runs one register, authenticate
 * or set-PIN operation at a time against a single chosen device. Device-change events rebuild the
 * device list on a pool thread and pulse deviceAccessLock, so an operation asleep in Monitor.Wait
 * rechecks that its device is still listed. Each operation holds that lock and marks itself
 * running. It then picks a device through SelectTargetDevice, which asks the user to touch a key
 * when several qualify, starts the device call with callbacks and waits on the monitor. Callbacks,
 * the timeout timer of Register and Authenticate, and Abort hand their outcome back through
 * variables written under the lock, followed by a PulseAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using HidSharp;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Network.Data;
using log4net;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    /// <summary>
    /// Implements IFido2DeviceManager for HID devices. TUser must derive from
    /// PublicKeyCredentialUserEntity and have a parameterless constructor, and the same type flows
    /// into every device, enumerator and callback the manager handles.
    /// </summary>
    public class HidUsbDeviceManager<TUser> : IFido2DeviceManager<TUser>
        where TUser : PublicKeyCredentialUserEntity, new()
    {
        private static readonly ILog _Log = LogManager.GetLogger("HidUsbDeviceManager");

        #region member

        /// <summary>
        /// デバイスが操作されるまでや用途選択を待機するタイムアウト時間を取得または設定します。
        /// </summary>
        public TimeSpan DeviceTimeout { get; set; }

        /// <summary>
        /// 認証器がなかった場合に待機するかどうか。trueで認証器が来るまで待機。false(デフォルト)ですぐにエラー
        /// </summary>
        public bool WaitsIfNoDevice { get; set; }

        /// <summary>
        /// Raised synchronously on the operation's own thread while deviceAccessLock is held, with
        /// DeviceMountWaiting, DeviceSelecting or DeviceRequest.
        /// </summary>
        public event StatusChangedEventHandler StatusChanged;

        /// <summary>
        /// Initialized devices, read under deviceAccessLock. initDevices replaces the whole
        /// reference on each rescan, and Dispose sets it to null.
        /// </summary>
        private List<IFido2Device<TUser>> deviceList = null;

        /// <summary>
        /// Guards deviceList and the running state, and also serves as the condition variable:
        /// every waiter uses Monitor.Wait on it, and every state change is followed by PulseAll on
        /// it.
        /// </summary>
        private object deviceAccessLock = new object();
        /// <summary>
        /// True from the start of an operation until its finally. Because the lock is released
        /// inside Monitor.Wait, this flag, not the lock, is what stops a second operation from
        /// starting meanwhile. It is volatile so Abort's polling loop sees the update made outside
        /// its own lock.
        /// </summary>
        private volatile bool running = false;
        /// <summary>
        /// Set only by Abort and read by the waiting operation after each wake. Register and
        /// Authenticate clear it on entry, and every operation clears it in its finally.
        /// </summary>
        private volatile bool aborted = false;
        #endregion

        #region method

        /// <summary>
        /// 新しいインスタンスを作成します。
        /// </summary>
        public HidUsbDeviceManager()
        {
            // The built-in HID enumerator is registered before the first scan, so deviceList is
            // filled synchronously here. Enumerators added later contribute only when they raise
            // CurrentDeviceChanged.
            _Log.Info("Start HidUsbDeviceManager constructor.");
            this.AddDeviceEnumerator(new HidUsbDeviceEnumerator<TUser>());
            this.initDevices();
            _Log.Info("Finish HidUsbDeviceManager constructor.");
        }

        /// <summary>
        /// Rebuilds deviceList from all enumerators. Devices with new keys are initialized in
        /// parallel with a 10-second limit, devices whose keys disappeared are disposed, and
        /// devices present both before and after keep their existing instance.
        /// </summary>
        private void initDevices()
        {
            _Log.Info("start initDevices.");

            // Locks are taken in the order deviceEnumeratorList, then deviceAccessLock. Because
            // the scan and the Init wait run with deviceAccessLock held, a waiting operation
            // cannot resume until the rebuild ends.
            lock (deviceEnumeratorList)
            {
                lock (this.deviceAccessLock)
                {
                    // HID-Deviceの一覧を取得する。
                    var allDevice = new List<IFido2Device<TUser>>();
                    foreach (var deviceEnumerator in deviceEnumeratorList)
                    {
                        allDevice.AddRange(deviceEnumerator.GetCurrentDeviceList());
                    }

                    // デバイスリストの初期化
                    if (this.deviceList == null)
                        this.deviceList = new List<IFido2Device<TUser>>();

                    // Identity is decided by DeviceKey alone. The freshly enumerated object for a
                    // key already in deviceList is neither initialized nor stored.
                    var oldDeviceKeyList = new List<string>();
                    foreach (var device in this.deviceList)//残されるデバイスリスト
                    {
                        oldDeviceKeyList.Add(device.DeviceKey);
                    }
                    var newDeviceKeyList = new List<string>();
                    foreach (var device in allDevice)
                    {
                        newDeviceKeyList.Add(device.DeviceKey);
                    }

                    // 新規デバイスのInit
                    var newDeviceTasks = new List<Task>();
                    // Captured by every Init task. It becomes true once the 10-second wait ends,
                    // so a task whose Init finishes later logs a warning instead of adding its
                    // device.
                    var newDeviceTaskAbort = false;
                    foreach (var device in allDevice)
                    {
                        if (oldDeviceKeyList.Contains(device.DeviceKey))
                            continue;//既存デバイスはInitしない

                        // Each new device is initialized on its own task. If Init throws, the
                        // failure is logged and the device is left out; its key is then still
                        // absent from deviceList, so the next rescan tries Init again.
                        newDeviceTasks.Add(new Task(() =>
                        {
                            try
                            {
                                device.Init();

                                if (newDeviceTaskAbort)
                                {
                                    _Log.Warn("device.Init timeout.");
                                }
                                else
                                {
                                    // The tasks run in parallel, so their additions to deviceList
                                    // are serialized on the newDeviceTasks object.
                                    lock (newDeviceTasks)
                                    {
                                        this.deviceList.Add(device);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _Log.Warn("device.Init failed.", ex);
                            }
                        }));
                    }
                    if (newDeviceTasks.Count > 0)
                    {
                        _Log.Debug("device Init starting...");
                        newDeviceTasks.ForEach(x => x.Start());
                        // Waits at most 10 seconds in total for all Init tasks. finish is false if
                        // any task is still running; such tasks keep running, but the flag set
                        // next keeps their devices out.
                        var finish = Task.WaitAll(newDeviceTasks.ToArray(), TimeSpan.FromSeconds(10));
                        newDeviceTaskAbort = true;
                        _Log.Debug($"device Init finished. all instance finished={finish}");
                    }

                    // 残すデバイスだけ残す
                    var nextDeviceList = new List<IFido2Device<TUser>>();
                    // Keeps only devices whose key is in the current enumeration, which includes
                    // the ones just initialized. Example: old list {A,B} and enumeration {B,C}; C
                    // is initialized and added, A is disposed, and the result is {B,C}. A key
                    // reported twice by the enumerators would be initialized twice and both
                    // instances kept.
                    foreach (var device in this.deviceList)
                    {
                        if (newDeviceKeyList.Contains(device.DeviceKey))
                        {
                            nextDeviceList.Add(device);
                        }
                        else
                        {
                            // Dispose
                            if (device != null)
                                device.Dispose();
                        }
                    }
                    // Operations compare their target's key against this list after waking; a key
                    // missing here is treated as a removed device.
                    this.deviceList = nextDeviceList;
                }
            }
            _Log.Info("finish initDevices.");
        }

        //lock deviceEnumeratorList
        private List<IFido2DeviceEnumerator<TUser>> deviceEnumeratorList = new List<IFido2DeviceEnumerator<TUser>>();
        /// <summary>
        /// Subscribes before adding. Adding does not trigger a rescan, so devices this enumerator
        /// already sees appear only after it raises CurrentDeviceChanged. A null argument throws
        /// InvalidOperationException.
        /// </summary>
        public void AddDeviceEnumerator(IFido2DeviceEnumerator<TUser> deviceEnumerator)
        {
            if (deviceEnumerator == null)
                throw new InvalidOperationException("deviceEnumerator is null;");

            lock (deviceEnumeratorList)
            {
                deviceEnumerator.CurrentDeviceChanged += this.DeviceEnumerator_CurrentDeviceChanged;
                deviceEnumeratorList.Add(deviceEnumerator);
            }
        }
        /// <summary>
        /// Runs the rescan on a pool thread, so the enumerator's raising thread does not wait up to
        /// 10 seconds for Init. It then pulses so any operation in Monitor.Wait wakes and checks
        /// whether its device is still listed.
        /// </summary>
        private void DeviceEnumerator_CurrentDeviceChanged(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                initDevices();
                lock (this.deviceAccessLock)
                {
                    Monitor.PulseAll(this.deviceAccessLock);
                }
            });
        }

        /// <summary>
        /// Unsubscribes and removes the enumerator. Devices it reported stay in deviceList until a
        /// rescan triggered by another enumerator. An enumerator that was never added leaves the
        /// list unchanged, because List.Remove simply returns false.
        /// </summary>
        public void RemoveDeviceEnumerator(IFido2DeviceEnumerator<TUser> deviceEnumerator)
        {
            if (deviceEnumerator == null)
                throw new InvalidOperationException("deviceEnumerator is null.");

            lock (deviceEnumeratorList)
            {
                deviceEnumerator.CurrentDeviceChanged -= DeviceEnumerator_CurrentDeviceChanged;
                deviceEnumeratorList.Remove(deviceEnumerator);
            }
        }

        /// <summary>
        /// Iterates a copy because RemoveDeviceEnumerator edits deviceEnumeratorList. Entering the
        /// same lock again on this thread is allowed by Monitor.
        /// </summary>
        public void RemoveAllDeviceEnumerator()
        {
            lock (deviceEnumeratorList)
            {
                var removeDelegetes = new List<IFido2DeviceEnumerator<TUser>>();
                removeDelegetes.AddRange(this.deviceEnumeratorList);
                foreach (var deviceEnumerator in removeDelegetes)
                {
                    RemoveDeviceEnumerator(deviceEnumerator);
                }
            }
        }

        /// <summary>
        /// 現在処理中の登録や認証処理を中止します。
        /// </summary>
        public void Abort()
        {
            // Does nothing when no operation is running. Otherwise it flags the abort and pulses
            // so the waiting operation wakes. It then polls every 100 ms, outside the lock, until
            // that operation's finally clears running, so it returns only after the operation has
            // ended.
            lock (this.deviceAccessLock)
            {
                if (!running)
                    return;

                aborted = true;
                Monitor.PulseAll(this.deviceAccessLock);
            }
            while (running)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Builds a registration parameter from baseAuthParam for user with discouraged user
        /// verification and also passes baseAuthParam on, so the main overload filters candidates
        /// by CanAuthenticate.
        /// </summary>
        private IFido2Device<TUser> SelectTargetDevice(TUser user, AuthenticateParameter baseAuthParam, ref bool timeout)
            => SelectTargetDevice(baseAuthParam.ToRegParameter(user, UserVerificationRequirement.Discouraged), ref timeout, baseAuthParam);

        /// <summary>
        /// Returns the device to use or throws. Candidates come from deviceList, filtered by
        /// CanAuthenticate when baseAuthParam is given, else by CanRegister when baseRegParam is
        /// given, else not filtered at all. Callers already hold deviceAccessLock, which is
        /// re-entered here. timeout is passed by ref, so writes the caller's timer makes to its
        /// captured variable are seen by the loop condition.
        /// </summary>
        private IFido2Device<TUser> SelectTargetDevice(RegisterParameter baseRegParam, ref bool timeout, AuthenticateParameter baseAuthParam = null)
        {
            List<IFido2Device<TUser>> targetDeviceList = null;
            bool targetSelecting = false;
            // Set once more than one candidate has been seen. After that, dropping to zero
            // candidates is reported as removal, not as a missing authenticator or a wait.
            var hasMultiDevice = false;
            // Keys whose selection callback failed. The set is reset whenever the candidate list
            // is rebuilt.
            List<string> failedDeviceKeyList = null;
            lock (this.deviceAccessLock)
            {
                // Cleanup for the finally block. If selection was started, every device still in
                // targetDeviceList, the chosen one included, is told to abort. Exceptions are
                // logged and ignored so the remaining devices are still aborted.
                Action deviceSelecting = () =>
                {
                    if (targetSelecting)
                    {
                        targetDeviceList.ForEach(x =>
                        {
                            try { x.Abort(); }
                            catch (Exception ex)
                            {
                                _Log.Debug("Abort throws Exception. continue...", ex);
                            }
                        });
                        targetSelecting = false;
                    }
                };
                try
                {
                    IFido2Device<TUser> selectedDevice = null;
                    // Becomes true when every candidate in an active selection has failed. The
                    // next pass then throws Fido2DeviceNotSelectedException while at least one
                    // candidate remains.
                    var multiDeviceHappanedInSelecting = false;
                    do
                    {
                        // devices exist.
                        if (targetDeviceList == null || targetDeviceList.Count == 0)
                        {
                            // first select or reselect
                            targetDeviceList = targetDeviceList ?? new List<IFido2Device<TUser>>();
                            // An empty list, either on the first pass or after every candidate was
                            // removed, is rebuilt from the current deviceList, and the failure set
                            // is cleared. Devices plugged in since then can therefore become
                            // candidates.
                            foreach (var device in deviceList)
                            {
                                var ready = baseAuthParam != null ? device.CanAuthenticate(baseAuthParam) : (baseRegParam != null ? device.CanRegister(baseRegParam) : true);
                                if (ready)
                                {
                                    targetDeviceList.Add(device);
                                }
                            }
                            failedDeviceKeyList = new List<string>();
                        }
                        else
                        {
                            // check devices removed.
                            var currentDeviceKeyList = deviceList.Select(x => x.DeviceKey).ToList();
                            // Otherwise, candidates whose key is no longer in deviceList are
                            // dropped. The keys are copied first because the loop removes from
                            // targetDeviceList.
                            var targetCurrentDeviceKyeList = targetDeviceList.Select(x => x.DeviceKey).ToList();
                            targetCurrentDeviceKyeList.ForEach(x =>
                            {
                                if (!currentDeviceKeyList.Contains(x))
                                {
                                    _Log.Debug("Remove targetDeviceList. targetDevice:" + x);
                                    targetDeviceList.Remove(targetDeviceList.Find(y => y.DeviceKey == x));
                                }
                            });
                        }

                        // verify one device or multi device
                        if (targetDeviceList.Count == 0)
                        {
                            // device zero.
                            if (hasMultiDevice)
                            {
                                // Having had several candidates and now having none means the keys
                                // were unplugged during selection.
                                throw new Fido2DeviceRemovedException("key removed(on selecting).");
                            }
                            else if (!this.WaitsIfNoDevice)
                            {
                                throw new Fido2AuthenticatorNotExistException("authenticator not exist.");
                            }
                            else
                            {
                                // With WaitsIfNoDevice true, the wait is reported and the code
                                // falls through to Monitor.Wait. A rescan pulse or the timer then
                                // starts another pass that rebuilds the empty list.
                                if (StatusChanged != null)
                                {
                                    StatusChanged(this, new Fido2StatusChangedEventArgs(Fido2ProcessStatus.DeviceMountWaiting));
                                }
                            }
                        }
                        else if (targetDeviceList.Count == 1)
                        {
                            // single device.
                            if (!targetSelecting)
                            {
                                // A lone candidate with no selection running needs no touch and is
                                // returned at once. If selection is running because there used to
                                // be several candidates, the loop instead keeps waiting for the
                                // remaining key to be touched, unless every candidate had already
                                // failed.
                                return targetDeviceList[0];
                            }
                            else
                            {
                                if (multiDeviceHappanedInSelecting)
                                    throw new Fido2DeviceNotSelectedException("Device is not selected.");
                            }
                        }
                        else
                        {
                            // multi device.
                            hasMultiDevice = true;
                            // Checked before starting selection, so once every candidate has
                            // failed, selection is not restarted and the call ends here.
                            if (multiDeviceHappanedInSelecting)
                                throw new Fido2DeviceNotSelectedException("Device is not selected.");

                            // Selection starts only once per call; later passes with several
                            // candidates just wait again.
                            if (!targetSelecting)// Select key
                            {
                                // 選択処理を開始
                                var keySelectCallback = new Fido2DeviceAuthenticatorSelectionCallback<TUser>
                                {
                                    Succeeded = (obj, resp) =>
                                    {
                                        _Log.Debug("Key selected.");

                                        lock (this.deviceAccessLock)
                                        {
                                            // The first success recorded under the lock wins.
                                            // Later successes from other keys are ignored, and the
                                            // waiting pass returns the recorded device.
                                            if (selectedDevice != null)
                                                return;//既に選ばれた！
                                            selectedDevice = obj;

                                            Monitor.PulseAll(this.deviceAccessLock);
                                        }
                                    },
                                    Failed = (obj, ex) =>
                                    {
                                        // Taken under the lock because the failed set is read by
                                        // the selecting thread after it wakes. This callback
                                        // pulses, so the check runs right away.
                                        lock (this.deviceAccessLock)
                                        {
                                            if (selectedDevice != null)
                                                return;//既に選ばれた！

                                            // Failures arriving after a device was chosen are
                                            // ignored. CTAP result errors are logged at Info with
                                            // their result code, and any other exception is logged
                                            // at Warn with its details.
                                            var ctapException = ex as Fido2CtapResultException;
                                            if (ctapException != null)
                                            {
                                                _Log.Info($"Key select failed. DeviceKey:{obj.DeviceKey} / Reason:{ctapException.Result}");
                                            }
                                            else
                                            {
                                                _Log.Warn("Key select failed. DeviceKey:" + obj.DeviceKey, ex);
                                            }
                                            //失敗したものは除外、一個でも残っていればそれを返す

                                            failedDeviceKeyList.Add(obj.DeviceKey);
                                            Monitor.PulseAll(this.deviceAccessLock);
                                        }
                                    },
                                };
                                // Raised while the lock is held and before any device starts
                                // selection.
                                if (StatusChanged != null)
                                {
                                    StatusChanged(this, new Fido2StatusChangedEventArgs(Fido2ProcessStatus.DeviceSelecting));
                                }
                                // All candidates share one callback object, so outcomes from every
                                // key meet in selectedDevice and failedDeviceKeyList.
                                targetDeviceList.ForEach(x => x.StartAuthenticatorSelection(keySelectCallback));
                                targetSelecting = true;
                            }
                        }

                        _Log.Debug("Waiting key select...");
                        // Releases deviceAccessLock while asleep, so callbacks, the timer, Abort
                        // and rescans can take it and pulse. Each wake runs one more pass of the
                        // loop.
                        Monitor.Wait(this.deviceAccessLock);
                        _Log.Debug("Finish waiting...");

                        // Abort is checked before the selection result, so an abort that races a
                        // touch still ends in Fido2AbortException.
                        if (aborted)
                            throw new Fido2AbortException("aborted.");

                        // select done
                        if (selectedDevice != null)
                        {
                            _Log.Debug("Target selected. selected:" + selectedDevice.DeviceKey);
                            return selectedDevice;
                        }
                        else
                        {
                            if (targetSelecting)
                            {
                                // check failed and all removed.
                                if (!targetDeviceList.Exists(x => !failedDeviceKeyList.Contains(x.DeviceKey)))
                                {
                                    multiDeviceHappanedInSelecting = true;
                                }
                            }
                        }
                    }
                    while (!timeout);
                    // Reached only when the loop ends because timeout became true. In SetPin no
                    // timer sets it, so there only selection, abort or an exception ends the loop.
                    throw new Fido2TimeoutException("timeout.");
                }
                catch (Exception ex)
                {
                    // Every failure is logged and rethrown unchanged. The finally then aborts any
                    // selection still running on the devices.
                    _Log.Warn("Select failed...", ex);
                    throw;
                }
                finally
                {
                    deviceSelecting();
                }
            }

        }

        /// <summary>
        /// FIDO2準拠の認証器に対し、公開鍵生成を実行依頼および応答結果を待機・取得します。
        /// </summary>
        /// <param name="registerParam">認証器への依頼内容</param>
        /// <param name="pin">HIDデバイスへのPINの入力要求に答えるためのコールバック</param>
        /// <returns>認証器の応答</returns>
        /// <exception cref="Fido2ApduCommunicateException">
        /// 認証器への通信エラーの場合。</exception>
        /// <exception cref="Fido2CtapResultException">
        /// CTAPプロトコルでエラー応答を受けた場合。</exception>
        /// <exception cref="Fido2ClientServerDataException">
        /// 受信データの内容が不正な場合。</exception>
        public RegisterResponse Register(RegisterParameter registerParam, PinParameter pin)
        {
            // A null parameter throws before any state is touched.
            if (registerParam == null)
                throw new InvalidOperationException("registerParam is null.");

            RegisterResponse result = null;
            bool timeout = false;
            // Set in the finally. Callbacks that arrive after the call has returned check it and
            // drop their value.
            var finished = false;
            Exception throws = null;
            // The lock is held for the whole call except inside Monitor.Wait. Because running
            // stays true across those waits, an operation started meanwhile gets
            // Fido2AlreadyRunningException instead of interleaving.
            lock (this.deviceAccessLock)
            {
                if (this.running)
                    throw new Fido2AlreadyRunningException("already running.");
                aborted = false;

                // The timer fires once: its handler stops it, sets timeout under the lock and
                // pulses, so the active wait, in selection or below, wakes. Unless a result or
                // error is already pending, the call ends with Fido2TimeoutException.
                // DeviceTimeout must be greater than zero, because Timer.Interval rejects zero or
                // negative values.
                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Elapsed += (object obj, ElapsedEventArgs e) =>
                {
                    timer.Stop();
                    lock (this.deviceAccessLock)
                    {
                        timeout = true;
                        Monitor.PulseAll(this.deviceAccessLock);
                    }
                };
                timer.Interval = DeviceTimeout.TotalMilliseconds;
                timer.Start();
                this.running = true;

                // Callbacks run on device threads. Success stores the response and failure stores
                // the exception, each followed by a pulse so the loop below reads the value under
                // the lock.
                var regDeledator = new Fido2DeviceRegisterCallback<TUser>()
                {
                    Succeeded = (obj, resp) =>
                    {
                        _Log.Debug("Register succeeded.");

                        // 処理がキレたあとのをスルー
                        if (finished)
                            return;

                        lock (this.deviceAccessLock)
                        {
                            result = resp;
                            Monitor.PulseAll(this.deviceAccessLock);
                        }
                    },
                    Failed = (obj, ex) =>
                    {
                        _Log.Warn("Register failed.", ex);

                        // A device-reported abort becomes a manager abort. Abort returns once the
                        // operation thread wakes on its pulse, sees aborted and clears running in
                        // its finally.
                        if (ex is Fido2AbortException)
                            Abort();

                        // 処理がキレたあとのをスルー
                        if (finished)
                            return;

                        lock (this.deviceAccessLock)
                        {
                            throws = ex;
                            Monitor.PulseAll(this.deviceAccessLock);
                        }
                    }
                };
                try
                {
                    // デバイスの選択
                    IFido2Device<TUser> targetDevice = SelectTargetDevice(registerParam, ref timeout);
                    // Selection filters by CanRegister on registerParam and can throw timeout,
                    // removal, abort or not-selected before any register request is sent.
                    if (targetDevice == null)
                        throw new Fido2DeviceNotSelectedException("Device not selected.");

                    // Register実行
                    var deviceStarted = false;
                    do
                    {
                        // The request is sent only on the first pass; later passes are wake-ups
                        // that only inspect the shared state.
                        if (targetDevice != null && !deviceStarted)
                        {
                            deviceStarted = true;
                            if (StatusChanged != null)
                            {
                                StatusChanged(this, new Fido2StatusChangedEventArgs(Fido2ProcessStatus.DeviceRequest));
                            }
                            targetDevice.StartRegister(registerParam, regDeledator, pin);
                        }
                        // Each wake is checked in a fixed order: device removed, abort, result,
                        // error, then the timeout condition. A pulse that changed none of these,
                        // such as a rescan that kept the device, loops back to wait.
                        Monitor.Wait(this.deviceAccessLock);

                        // removed
                        if (!deviceList.Exists(x => x.DeviceKey == targetDevice.DeviceKey))
                        {
                            // 失敗扱いとする。
                            targetDevice = null;
                            // A rescan that dropped the chosen key ends the call as removal, even
                            // if a result arrived at the same moment.
                            throw new Fido2DeviceRemovedException("key removed.");
                        }

                        if (aborted)
                        {
                            if (targetDevice != null)
                                targetDevice.Abort();
                            throw new Fido2AbortException("aborted.");
                        }

                        // 完了
                        if (result != null)
                            return result;

                        // 相手の都合エラー。
                        if (throws != null)
                        {
                            // A communication error is reported as removal, with the original
                            // exception kept as the inner exception.
                            if (throws is Fido2ApduCommunicateException)
                                throw new Fido2DeviceRemovedException("key removed.", throws);

                            var ctapException = throws as Fido2CtapResultException;
                            if (ctapException != null)
                            {
                                // Authenticator-side timeouts are handled like the manager's own
                                // timer. continue jumps to the loop condition, which is now false,
                                // so the code below aborts the device and throws
                                // Fido2TimeoutException.
                                if (ctapException.Result == CtapResult.Ctap1ErrTimeout ||
                                    ctapException.Result == CtapResult.Ctap2ErrActionTimeout ||
                                    ctapException.Result == CtapResult.Ctap2ErrUserActionTimeout)
                                {
                                    timeout = true;
                                    continue;
                                }
                            }

                            // 他のエラー
                            throw throws;
                        }
                    }
                    while (!timeout);
                    if (targetDevice != null)
                    {
                        // Stops the pending register request before the timeout is reported; an
                        // exception from Abort is only logged.
                        try { targetDevice.Abort(); }//Abort後の-RegisterでExceptionのはずなのでスルー
                        catch (Exception ex)
                        {
                            _Log.Debug("Abort throws Exception. continue...", ex);
                        }
                    }

                    throw new Fido2TimeoutException("timeout.");
                }
                finally
                {
                    // Runs on every exit. The timer is released, running and aborted are cleared
                    // so the next operation can start and Abort's polling ends, and finished makes
                    // late callbacks drop their values.
                    timer.Dispose();
                    this.running = false;
                    aborted = false;
                    finished = true;
                }
            }
        }

        /// <summary>
        /// FIDO2準拠の認証器に対し、署名生成・認証を実行依頼および応答結果を待機・取得します。
        /// </summary>
        /// <param name="authenticateParam">認証器への依頼内容</param>
        /// <param name="pin">HIDデバイスへのPINの入力要求に答えるためのコールバック</param>
        /// <returns>認証器の応答</returns>
        /// <exception cref="Fido2ApduCommunicateException">
        /// 認証器への通信エラーの場合。</exception>
        /// <exception cref="Fido2CtapResultException">
        /// CTAPプロトコルでエラー応答を受けた場合。</exception>
        /// <exception cref="Fido2ClientServerDataException">
        /// 受信データの内容が不正な場合。</exception>
        public AuthenticateResponse Authenticate(AuthenticateParameter authenticateParam, PinParameter pin)
        {
            // Same flow as Register, but the device call is StartAuthenticate and selection uses a
            // registration parameter built from authenticateParam.
            if (authenticateParam == null)
                throw new InvalidOperationException("authenticateParam is null.");

            AuthenticateResponse result = null;
            bool timeout = false;
            var finished = false;
            Exception throws = null;
            lock (this.deviceAccessLock)
            {
                if (this.running)
                    throw new Fido2AlreadyRunningException("already running.");
                aborted = false;

                System.Timers.Timer timer = new System.Timers.Timer();
                timer.Elapsed += (object obj, System.Timers.ElapsedEventArgs e) =>
                {
                    timer.Stop();
                    lock (this.deviceAccessLock)
                    {
                        timeout = true;
                        Monitor.PulseAll(this.deviceAccessLock);
                    }
                };
                timer.Interval = DeviceTimeout.TotalMilliseconds;
                timer.Start();
                this.running = true;

                // Unlike Register, Succeeded checks finished inside the lock. The finally sets
                // finished while the same lock is held, so a late success cannot store a result
                // after the call has ended.
                var authDeledator = new Fido2DeviceAuthenticateCallback<TUser>()
                {
                    Succeeded = (obj, resp) =>
                    {
                        _Log.Debug("Authenticate succeeded.");

                        // タイムアウト処理完了後のをスルー
                        lock (this.deviceAccessLock)
                        {
                            if (finished)
                                return;
                            result = resp;
                            Monitor.PulseAll(this.deviceAccessLock);
                        }
                    },
                    Failed = (obj, ex) =>
                    {
                        _Log.Warn("Authenticate failed.", ex);

                        if (ex is Fido2AbortException)
                            Abort();

                        // 処理がキレたあとのをスルー
                        if (finished)
                            return;

                        lock (this.deviceAccessLock)
                        {
                            throws = ex;
                            Monitor.PulseAll(this.deviceAccessLock);
                        }
                    }
                };
                try
                {
                    // デバイスの選択
                    // A placeholder user with a 1-byte id is only used to build a registration
                    // parameter for selection. Because no auth parameter is passed, candidates are
                    // filtered by CanRegister rather than CanAuthenticate.
                    var baseUser = new PublicKeyCredentialUserEntity()
                    {
                        DisplayName = "dummy",
                        Id = new byte[1],
                        Name = "dummy",
                    };
                    var baseRegParam = authenticateParam.ToRegParameter(baseUser, null);
                    IFido2Device<TUser> targetDevice = SelectTargetDevice(baseRegParam, ref timeout);
                    if (targetDevice == null)
                        throw new Fido2DeviceNotSelectedException("Device not selected.");

                    // Authenticate実行
                    var deviceStarted = false;
                    do
                    {
                        // No null check is needed here: targetDevice was verified just above and
                        // is set to null only right before a throw.
                        if (!deviceStarted)
                        {
                            deviceStarted = true;
                            if (StatusChanged != null)
                            {
                                StatusChanged(this, new Fido2StatusChangedEventArgs(Fido2ProcessStatus.DeviceRequest));
                            }
                            targetDevice.StartAuthenticate(authenticateParam, authDeledator, pin);
                        }
                        // Wakes are handled as in Register: removal, abort, response, error, then
                        // timeout.
                        Monitor.Wait(this.deviceAccessLock);

                        // removed
                        if (!deviceList.Exists(x => x.DeviceKey == targetDevice.DeviceKey))
                        {
                            targetDevice = null;
                            throw new Fido2DeviceRemovedException("key removed.");
                        }

                        if (aborted)
                        {
                            if (targetDevice != null)
                                targetDevice.Abort();
                            throw new Fido2AbortException("aborted.");
                        }

                        // 完了
                        if (result != null)
                            return result;

                        // 相手の都合エラー。
                        if (throws != null)
                        {
                            if (throws is Fido2ApduCommunicateException)
                                throw new Fido2DeviceRemovedException("key removed.", throws);

                            var ctapException = throws as Fido2CtapResultException;
                            if (ctapException != null)
                            {
                                if (ctapException.Result == CtapResult.Ctap1ErrTimeout ||
                                    ctapException.Result == CtapResult.Ctap2ErrActionTimeout ||
                                    ctapException.Result == CtapResult.Ctap2ErrUserActionTimeout)
                                {
                                    // Authenticator-side timeouts end the loop through its
                                    // condition and become Fido2TimeoutException after the device
                                    // is aborted.
                                    _Log.Debug("key send timeout.");
                                    timeout = true;
                                    continue;
                                }
                            }

                            // 他のエラー
                            throw throws;
                        }
                    }
                    while (!timeout);
                    if (targetDevice != null)
                    {
                        // Stops the pending authenticate request before the timeout is reported;
                        // exceptions from Abort are only logged.
                        try { targetDevice.Abort(); }//Abort後の-AuthでExceptionのはずなのでスルー
                        catch (Exception ex)
                        {
                            _Log.Debug("Abort throws Exception. continue...", ex);
                        }
                    }

                    throw new Fido2TimeoutException("timeout.");
                }
                finally
                {
                    // Runs inside the lock, so setting finished here is ordered against the locked
                    // check in Succeeded.
                    timer.Dispose();
                    this.running = false;
                    aborted = false;
                    finished = true;
                }
            }
        }

        /// <summary>
        /// Returns the HID version of each listed device, in deviceList order, or an empty array
        /// when no devices are listed. Running is marked while the lock is held, so this fails with
        /// Fido2AlreadyRunningException while another operation is waiting. An exception from a
        /// device propagates to the caller.
        /// </summary>
        public string[] GetVersions()
        {

            lock (this.deviceAccessLock)
            {
                if (this.running)
                    throw new Fido2AlreadyRunningException("already running.");
                this.running = true;
                try
                {

                    var result = new List<string>();
                    foreach (var device in this.deviceList)
                    {
                        result.Add(device.GetHidVersion());
                    }
                    return result.ToArray();
                }
                finally { this.running = false; }
            }
        }
        /// <summary>
        /// A null deviceKey collects info for every device; otherwise only the matching device is
        /// included, and an unknown key yields an empty array. DeviceName is filled only for
        /// HidUsbDevice instances. A device whose GetAuthenticatorInfo throws is silently left out.
        /// </summary>
        public DeviceAuthenticatorInfo[] GetAuthenticatorInfo(string deviceKey = null)
        {
            lock (this.deviceAccessLock)
            {
                if (this.running)
                    throw new Fido2AlreadyRunningException("already running.");
                this.running = true;
                try
                {
                    var result = new List<DeviceAuthenticatorInfo>();
                    foreach (var device in this.deviceList)
                    {
                        if (deviceKey == null || deviceKey == device.DeviceKey)
                        {
                            try
                            {
                                var deviceInfo = new DeviceAuthenticatorInfo()
                                {
                                    DeviceKey = device.DeviceKey,
                                    DeviceName = device is HidUsbDevice<TUser> ? ((HidUsbDevice<TUser>)device).DeviceName : null,
                                    AuthenticatorInfo = device.GetAuthenticatorInfo()
                                };
                                result.Add(deviceInfo);
                            }
                            catch { }
                        }
                    }
                    return result.ToArray();
                }
                finally { this.running = false; }
            }
        }

        /// <summary>
        /// With no deviceKey, the user picks a key through selection with no filter. With a key,
        /// that exact device must be listed now, or removal is reported. Only CTAP2 devices accept
        /// a PIN. Unlike Register, this never starts a timer, so
        /// only an authenticator-reported timeout, an error or Abort ends the wait.
        /// </summary>
        public bool SetPin(IPinSettingParameterProvider pinParameterProvider, string deviceKey = null)
        {
            // Nullable so that a completed false result can be told apart from no result yet.
            bool? resp;

            var timeout = false;
            var finished = false;
            Exception throws = null;

            resp = null;
            lock (this.deviceAccessLock)
            {
                if (this.running)
                    throw new Fido2AlreadyRunningException("already running.");
                this.running = true;
                IFido2Device<TUser> targetDevice = null;
                var regDeledator = new Fido2DeviceSetPinCallback<TUser>()
                {
                    Succeeded = (obj, result) =>
                    {
                        _Log.Debug("SetPin succeeded.");

                        lock (this.deviceAccessLock)
                        {
                            if (finished)
                                return;

                            resp = result;
                            Monitor.PulseAll(this.deviceAccessLock);
                        }
                    },
                    Failed = (obj, ex) =>
                    {
                        _Log.Warn("SetPin failed.", ex);

                        if (ex is Fido2AbortException)
                            Abort();

                        if (finished)
                            return;

                        lock (this.deviceAccessLock)
                        {
                            throws = ex;
                            Monitor.PulseAll(this.deviceAccessLock);
                        }
                    }
                };
                try
                {
                    // Without a key, SelectTargetDevice gets neither parameter, so every listed
                    // device is a candidate, and a single device is chosen without a touch.
                    if (deviceKey == null)
                    {
                        targetDevice = SelectTargetDevice(null, ref timeout);
                        if (targetDevice == null)
                            throw new Fido2DeviceNotSelectedException("Device not selected.");
                    }
                    else
                    {
                        // With a key, the device is taken as it stands from the current list, with
                        // no selection.
                        targetDevice = deviceList.Find(x => x.DeviceKey == deviceKey);
                        if (targetDevice == null)
                            throw new Fido2DeviceRemovedException("Device not found.");
                    }

                    // The CTAP2 check comes after selection, so the user may touch a non-CTAP2 key
                    // and then receive Fido2NotSupportedException.
                    if (targetDevice.CtapType != CtapType.Ctap2)
                        throw new Fido2NotSupportedException("Device is not FIDO2 device.");


                    var deviceStarted = false;
                    var throwsFlag = false;
                    do
                    {
                        if (!deviceStarted)//start
                        {
                            deviceStarted = true;
                            if (StatusChanged != null)
                            {
                                StatusChanged(this, new Fido2StatusChangedEventArgs(Fido2ProcessStatus.DeviceRequest));
                            }
                            targetDevice.StartSetPin(pinParameterProvider, regDeledator);
                        }

                        // With no timer, this wait ends only on a callback, Abort or a rescan
                        // pulse.
                        Monitor.Wait(this.deviceAccessLock);
                        // On removal, the device's pending request is aborted before throwing;
                        // Register and Authenticate only throw.
                        if (!deviceList.Exists(x => x.DeviceKey == targetDevice.DeviceKey))
                        {
                            throwsFlag = true;
                            if (targetDevice != null)
                                targetDevice.Abort();
                            targetDevice = null;
                            throw new Fido2DeviceRemovedException("key removed.");
                        }

                        if (aborted)
                        {
                            if (throwsFlag)
                                throw new Fido2DeviceRemovedException("key removed.");
                            else if (targetDevice != null)
                                targetDevice.Abort();
                            throw new Fido2AbortException("aborted.");
                        }

                        // 完了
                        if (resp != null)
                            return resp.Value;

                        // 相手の都合エラー。
                        if (throws != null)
                        {
                            // A communication error also aborts the device before being reported
                            // as removal.
                            if (throws is Fido2ApduCommunicateException)
                            {
                                throwsFlag = true;
                                if (targetDevice != null)
                                    targetDevice.Abort();
                                targetDevice = null;
                                throw new Fido2DeviceRemovedException("key removed.", throws);
                            }

                            var ctapException = throws as Fido2CtapResultException;
                            if (ctapException != null)
                            {
                                // An authenticator-reported timeout is the only thing that sets
                                // the timeout flag in this method.
                                if (ctapException.Result == CtapResult.Ctap1ErrTimeout ||
                                    ctapException.Result == CtapResult.Ctap2ErrActionTimeout ||
                                    ctapException.Result == CtapResult.Ctap2ErrUserActionTimeout)
                                {
                                    _Log.Debug("key send timeout.");
                                    timeout = true;
                                    continue;
                                }
                            }
                            throw throws;
                        }
                    }
                    while (!timeout);
                    if (targetDevice != null)
                    {
                        try { targetDevice.Abort(); }//Abort後の-AuthでExceptionのはずなのでスルー
                        catch (Exception ex)
                        {
                            _Log.Debug("Abort throws Exception. continue...", ex);
                        }
                    }

                    throw new Fido2TimeoutException("timeout.");
                }
                finally
                {
                    // Clears running and aborted so the next operation can start and a pending
                    // Abort call can return.
                    this.running = false;
                    aborted = false;
                }
            }
        }

        #endregion

        #region dispose

        /// <summary>
        /// Runs managed cleanup once, then suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposedValue = false;
        /// <summary>
        /// Guarded by disposedValue, so a second call does nothing. Each device is disposed with
        /// failures logged so the rest are still disposed, and every enumerator is unsubscribed so
        /// change events no longer trigger rescans. Both lists become null, so later calls that
        /// iterate them or lock on them fail.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (deviceList != null)
                    {
                        foreach (var device in deviceList)
                        {
                            try
                            {
                                device.Dispose();
                            }
                            catch (Exception ex)
                            {
                                _Log.Warn("HidUsbDeviceManager Dispose failed.", ex);
                            }
                        }
                        deviceList = null;
                    }
                    if (this.deviceEnumeratorList != null)
                    {
                        lock (this.deviceEnumeratorList)
                        {
                            foreach (var deviceEnumerator in this.deviceEnumeratorList)
                            {
                                deviceEnumerator.CurrentDeviceChanged -= this.DeviceEnumerator_CurrentDeviceChanged;
                            }
                            this.deviceEnumeratorList.RemoveAll(x => true);
                            this.deviceEnumeratorList = null;
                        }
                    }
                }

                disposedValue = true;
            }
        }
        #endregion

        /// <summary>
        /// Pairs a device key with the exception that ended an operation on it. Both values are set
        /// once in the constructor and are read-only afterwards.
        /// </summary>
        private class PinFailedItem
        {
            public PinFailedItem(string deviceKey, Exception failedCause)
            {
                this.DeviceKey = deviceKey;
                this.FailedCause = failedCause;
            }
            public string DeviceKey { get; private set; }
            public Exception FailedCause { get; private set; }

        }

    }
}
