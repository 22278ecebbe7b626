/*
 * Finds and hands out Core Audio endpoints for the application's audio source, chosen between
 * system playback output and a capture device. A lazily created MMDeviceEnumerator is shared by
 * all methods. "Computer audio" always maps to render endpoints with the Multimedia role and the
 * other choice to capture endpoints with the Communications role, so changing that pairing means
 * changing it in each method. GetSelectAudioEndpoint reads and writes the saved device ID in user
 * settings and returns a live MMDevice to the caller; the listing methods copy names and IDs into
 * AudioDeviceOption objects and dispose the devices they open.
 */
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using Application = System.Windows.Application;
using MessageBox = HandyControl.Controls.MessageBox;

namespace fenvolix.Utils
{
    public static class AudioDeviceManager
    {
        /// <summary>
        /// Lock object used only while the enumerator is created for the first time.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Stays null until GetDeviceEnumerator first runs; after that the same instance is reused
        /// and never replaced.
        /// </summary>
        private static MMDeviceEnumerator _deviceEnumerator;

        // 获取设备枚举器实例（单例模式）
        private static MMDeviceEnumerator GetDeviceEnumerator()
        {
            // Checked once outside the lock so later calls skip locking, and again inside it so
            // that two threads arriving together create only one enumerator.
            if (_deviceEnumerator == null)
            {
                lock (_lock)
                {
                    if (_deviceEnumerator == null)
                    {
                        _deviceEnumerator = new MMDeviceEnumerator();
                    }
                }
            }
            return _deviceEnumerator;
        }

        // 检查是否是默认设备
        private static bool IsDefaultDevice(MMDevice device, bool isComputerAudio)
        {
            try
            {
                var enumerator = GetDeviceEnumerator();
                // The default is looked up with the same flow and role pairing used everywhere
                // else in this class, so "default" means the same device here as in the other
                // methods.
                var defaultDevice = isComputerAudio
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);

                if (defaultDevice != null)
                {
                    // Only the ID is compared, and the default device object is released right
                    // away; a null default, or any exception, gives false.
                    var isDefault = device.ID == defaultDevice.ID;
                    defaultDevice.Dispose();
                    return isDefault;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("检查默认设备状态失败: " + ex.Message);
                SystemInfoUtils.SaveErrInfo(ex);
            }
            return false;
        }

        // 获取用户选择的设备
        public static MMDevice GetSelectAudioEndpoint()
        {
            try
            {
                // The two saved settings work together: this flag picks the flow, and the saved ID
                // only counts if the device has that same flow.
                bool isComputerAudio = Properties.Settings.Default.IsComputerAudioSelected;

                // 单例模式获取枚举器
                var enumerator = GetDeviceEnumerator();

                // 获取用户选择的设备ID
                var preferredDeviceId = Properties.Settings.Default.SelectedAudioDeviceId;

                // 如果有用户选择的设备ID，尝试获取该设备
                if (!string.IsNullOrEmpty(preferredDeviceId))
                {
                    try
                    {
                        // An unknown or removed ID throws here; the catch below sends the method
                        // on to the default device.
                        var preferredDevice = enumerator.GetDevice(preferredDeviceId);
                        if (preferredDevice != null)
                        {
                            // 验证设备类型是否匹配
                            if ((isComputerAudio && preferredDevice.DataFlow == DataFlow.Render) ||
                                (!isComputerAudio && preferredDevice.DataFlow == DataFlow.Capture))
                            {
                                // 检查是否是默认设备
                                if (!IsDefaultDevice(preferredDevice, isComputerAudio))
                                {
                                    // Asks only when the saved device is valid but not the current
                                    // default. Yes switches to the default and saves its ID; No
                                    // returns the saved device and leaves the setting as it is.
                                    if (MessageBox.Show("声源设置选择的声源捕获设备不是系统默认设备，可能会无法捕捉声音不翻译内容。\n是否切换到系统默认设备？", "设备提示", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                                    {
                                        // 使用默认设备
                                        var defaultDevice = isComputerAudio
                                            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                                            : enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);

                                        if (defaultDevice != null)
                                        {
                                            // 更新用户设置为默认设备
                                            Properties.Settings.Default.SelectedAudioDeviceId = defaultDevice.ID;
                                            // Persisted right away so the next call finds the
                                            // default ID and skips this prompt.
                                            Properties.Settings.Default.Save();
                                        }
                                        // The saved device is released because the default device
                                        // is returned in its place.
                                        preferredDevice.Dispose();
                                        return defaultDevice;
                                    }
                                    else
                                    {
                                        // The device is returned without being disposed, so the
                                        // caller owns it.
                                        return preferredDevice;
                                    }
                                }
                                else
                                {
                                    return preferredDevice;
                                }
                            }
                            else
                            {
                                // A device with the wrong flow, such as a saved render ID while
                                // capture is selected, is dropped and the default is used instead.
                                preferredDevice.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors here only log; control goes on to the default device below.
                        Console.WriteLine("获取用户选择的设备失败: " + ex.Message);
                        SystemInfoUtils.SaveErrInfo(ex);
                        // 用户选择的设备不可用或已更改，继续使用默认设备
                    }
                }

                // 使用默认设备
                var defaultAudioDevice = isComputerAudio
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);

                // 更新用户设置为默认设备
                if (defaultAudioDevice != null)
                {
                    // Reached with no saved ID, an unusable saved ID or a flow mismatch; the
                    // default's ID is saved so later calls use it directly.
                    Properties.Settings.Default.SelectedAudioDeviceId = defaultAudioDevice.ID;
                    Properties.Settings.Default.Save();
                }

                // Can be null if no default endpoint is found; the caller owns a non-null device.
                return defaultAudioDevice;
            }
            catch (Exception ex)
            {
                // Any failure, including from settings or the enumerator, ends in null rather than
                // an exception.
                Console.WriteLine("获取默认设备失败: " + ex.Message);
                Console.WriteLine("堆栈跟踪: " + ex.StackTrace);
                SystemInfoUtils.SaveErrInfo(ex);
                return null;
            }
        }

        // 获取指定类型的默认设备
        public static MMDevice GetDefaultAudioEndpoint(bool isComputerAudio)
        {
            try
            {
                // 单例模式获取枚举器
                var enumerator = GetDeviceEnumerator();

                // The device is returned without being disposed, so the caller owns it; on failure
                // the catch returns null.
                return isComputerAudio
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取默认设备失败: " + ex.Message);
                Console.WriteLine("堆栈跟踪: " + ex.StackTrace);
                SystemInfoUtils.SaveErrInfo(ex);
                return null;
            }
        }

        // 检查是否有默认设备
        public static bool HasDefaultDevice(bool isComputerAudio)
        {
            try
            {
                // 单例模式获取枚举器
                var enumerator = GetDeviceEnumerator();

                // Asks whether a default exists instead of fetching it, so there is no device to
                // dispose.
                return enumerator.HasDefaultAudioEndpoint(
                    isComputerAudio ? DataFlow.Render : DataFlow.Capture,
                    isComputerAudio ? Role.Multimedia : Role.Communications
                );
            }
            catch (Exception ex)
            {
                Console.WriteLine("检查默认设备失败: " + ex.Message);
                Console.WriteLine("堆栈跟踪: " + ex.StackTrace);
                SystemInfoUtils.SaveErrInfo(ex);
                return false;
            }
        }

        // 获取所有可用的音频设备列表
        public static List<AudioDeviceOption> GetAudioDevices(bool isComputerAudio)
        {
            // Starts empty, so the method returns an empty list when nothing is found, and any
            // entries already added when it fails.
            var devices = new List<AudioDeviceOption>();
            MMDevice defaultDevice = null;

            try
            {
                // 单例模式获取枚举器
                var enumerator = GetDeviceEnumerator();

                // 尝试获取默认设备
                try
                {
                    // This call already returns null on error, so the list is then built with
                    // every IsDefault set to false.
                    defaultDevice = GetDefaultAudioEndpoint(isComputerAudio);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("获取默认设备失败: " + ex.Message);
                    SystemInfoUtils.SaveErrInfo(ex);
                    // 继续尝试枚举设备
                }

                // 枚举设备
                var deviceList = enumerator.EnumerateAudioEndPoints(
                    isComputerAudio ? DataFlow.Render : DataFlow.Capture,
                    DeviceState.Active
                );

                // Only Active endpoints of the chosen flow are listed; disabled, unplugged and
                // missing devices are left out.
                foreach (var device in deviceList)
                {
                    try
                    {
                        // Default status is decided by ID, matching the test used in
                        // IsDefaultDevice.
                        var isDefault = defaultDevice != null && device.ID == defaultDevice.ID;
                        // 不添加"(默认)"标注，由UI层处理
                        devices.Add(new AudioDeviceOption(device.FriendlyName, device.ID, isDefault));
                    }
                    finally
                    {
                        // Each device is disposed once its name and ID are copied, so the returned
                        // list holds no live audio objects.
                        device.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取音频设备列表失败: " + ex.Message);
                Console.WriteLine("堆栈跟踪: " + ex.StackTrace);
                SystemInfoUtils.SaveErrInfo(ex);
            }
            finally
            {
                // The default device is released whether listing succeeded or failed.
                defaultDevice?.Dispose();
            }

            // Errors are logged, not thrown, so callers always get a list.
            return devices;
        }

        // 获取默认设备选项
        public static AudioDeviceOption GetDefaultDevice(bool isComputerAudio)
        {
            try
            {
                // The using block disposes the device once the option is built; only the copied
                // name and ID are returned.
                using (var device = GetDefaultAudioEndpoint(isComputerAudio))
                {
                    if (device != null)
                    {
                        // 不添加"(默认)"标注，由UI层处理
                        return new AudioDeviceOption(device.FriendlyName, device.ID, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取默认设备失败: " + ex.Message);
                Console.WriteLine("堆栈跟踪: " + ex.StackTrace);
                SystemInfoUtils.SaveErrInfo(ex);
            }
            return null;
        }

        // 通过设备ID获取设备
        public static AudioDeviceOption GetDeviceById(string deviceId, bool isComputerAudio)
        {
            try
            {
                // 单例模式获取枚举器
                var enumerator = GetDeviceEnumerator();

                // Unlike GetSelectAudioEndpoint, this reads nothing from settings and shows no
                // prompt.
                using (var device = enumerator.GetDevice(deviceId))
                {
                    if (device != null &&
                        ((isComputerAudio && device.DataFlow == DataFlow.Render) ||
                         (!isComputerAudio && device.DataFlow == DataFlow.Capture)))
                    {
                        // A device with the wrong flow gives null, and IsDefault is always false
                        // here because the default is never checked.
                        return new AudioDeviceOption(device.FriendlyName, device.ID);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取设备失败: " + ex.Message);
                Console.WriteLine("堆栈跟踪: " + ex.StackTrace);
                SystemInfoUtils.SaveErrInfo(ex);
            }
            return null;
        }

        /// <summary>
        /// Plain data holding a device name, ID and default flag, so it can outlive the disposed
        /// MMDevice it came from.
        /// </summary>
        public class AudioDeviceOption
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public bool IsDefault { get; set; }

            public AudioDeviceOption(string name, string id, bool isDefault = false)
            {
                Name = name;
                Id = id;
                IsDefault = isDefault;
            }
        }
    }
}
