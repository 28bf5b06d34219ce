/*
 * Reads the enabled hardware sensors through LibreHardwareMonitor on a timer and writes the
 * readings as indented JSON to a file, but only when they differ from the last set written. The
 * constructor fixes the output path and opens the Computer. StartAsync then starts a timer whose
 * callback, DoWork, refreshes the sensors, flattens them into SensorData records, compares them
 * with _lastSensorData and saves. A lock lets only one tick touch _lastSensorData and the Computer
 * at a time. StopAsync halts further ticks, and Dispose releases the timer and closes the
 * Computer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace HardwareMonitor
{
    public class HardwareMonitorService : IHostedService, IHardwareMonitorService, IDisposable
    {
        private Timer _timer;
        private readonly ILogger<HardwareMonitorService> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Fixed in the constructor, so a later configuration reload does not move the output file.
        /// </summary>
        private string _filePath;
        private Computer _computer;
        /// <summary>
        /// Null until the first successful write, so the first tick always saves. It is replaced
        /// only after the file is written, so a failed write is retried on the next tick even when
        /// the readings are unchanged.
        /// </summary>
        private List<SensorData> _lastSensorData;
        private readonly object _workLock = new object();

        public HardwareMonitorService(ILogger<HardwareMonitorService> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
            // Tự động xác định thư mục ProgramData cho từng máy
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            _filePath = Path.Combine(programDataPath, "sensorData.json");
            // Vẫn có thể tuỳ chỉnh đường dẫn trong appsettings.json nếu muốn
            _filePath = _configuration.GetValue<string>("SensorDataFilePath") is string customPath && !string.IsNullOrEmpty(customPath)
                ? customPath
                : _filePath;

            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsNetworkEnabled = true,
                IsStorageEnabled = true
            };

            // Opening here means the hardware is opened when the host builds the service, before
            // StartAsync runs; Dispose holds the matching Close.
            _computer.Open();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Hardware Monitor Service đang khởi động.");
            // A due time of zero runs the first tick at once. The period is read only here and
            // defaults to 4 seconds, so changing it in appsettings.json takes effect only after a
            // restart.
            _timer = new Timer(DoWork, null, TimeSpan.Zero, TimeSpan.FromSeconds(_configuration.GetValue<int>("DataCollectionIntervalSeconds", 4)));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Every exception is caught here because an unhandled one on
        /// a timer thread would end the process. A tick that comes while the previous one still
        /// runs is skipped, so updates and writes never overlap.
        /// </summary>
        private void DoWork(object state)
        {
            if (!Monitor.TryEnter(_workLock)) return;
            try
            {
                var sensorData = GetSensorData();
                // Identical readings skip the write entirely. SaveSensorData catches its own
                // errors, so the catch below mainly sees failures from the sensor update and read.
                if (!IsDataSame(sensorData, _lastSensorData))
                {
                    SaveSensorData(sensorData);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Đã xảy ra lỗi khi thu thập dữ liệu cảm biến.");
            }
            finally
            {
                Monitor.Exit(_workLock);
            }
        }

        /// <summary>
        /// Returns one flat record per sensor, in the order the Computer lists its hardware and
        /// each item lists its sensors; IsDataSame depends on that order.
        /// </summary>
        private List<SensorData> GetSensorData()
        {
            List<SensorData> sensorDataList = new List<SensorData>();

            // Update all hardware sensors
            _computer.Accept(new UpdateVisitor());

            foreach (var hardware in _computer.Hardware)
            {
                string hardwareName = hardware.Name;
                // Only sensors directly on each top-level hardware item are read; the visitor
                // refreshes sub-hardware, but its sensors are not listed here.
                foreach (var sensor in hardware.Sensors)
                {
                    sensorDataList.Add(new SensorData
                    {
                        HardwareType = hardware.HardwareType.ToString(),
                        HardwareName = hardwareName,
                        SensorName = sensor.Name,
                        Value = sensor.Value,
                        DataType = sensor.SensorType.ToString()
                    });
                }
            }
            return sensorDataList;
        }

        private void SaveSensorData(List<SensorData> sensorData)
        {
            try
            {
                string json = JsonConvert.SerializeObject(sensorData, Formatting.Indented);
                // Replaces the whole file on each save rather than appending.
                File.WriteAllText(_filePath, json);
                _lastSensorData = sensorData;
                _logger.LogInformation("Dữ liệu cảm biến đã được lưu vào " + _filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Đã xảy ra lỗi khi lưu dữ liệu cảm biến.");
            }
        }

        /// <summary>
        /// Compares position by position, so the same readings in a different order count as a
        /// change. For the nullable Value, two nulls are equal, while a null against a number is a
        /// difference.
        /// </summary>
        private bool IsDataSame(List<SensorData> newData, List<SensorData> oldData)
        {
            if (oldData == null) return false;
            if (newData.Count != oldData.Count) return false;
            for (int i = 0; i < newData.Count; i++)
            {
                if (newData[i].HardwareType != oldData[i].HardwareType ||
                    newData[i].HardwareName != oldData[i].HardwareName ||
                    newData[i].SensorName != oldData[i].SensorName ||
                    newData[i].Value != oldData[i].Value ||
                    newData[i].DataType != oldData[i].DataType)
                {
                    return false;
                }
            }
            return true;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Hardware Monitor Service đang dừng.");
            // Stops future ticks only; a tick already running still finishes.
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _computer.Close();
        }

        private class SensorData
        {
            public string HardwareType { get; set; }
            public string HardwareName { get; set; }
            public string SensorName { get; set; }
            /// <summary>
            /// Null when the sensor has no reading; it is written to the JSON as null.
            /// </summary>
            public float? Value { get; set; }
            public string DataType { get; set; }
        }

        // Inner class to update hardware sensors
        private class UpdateVisitor : IVisitor
        {
            public void VisitComputer(IComputer computer)
            {
                computer.Traverse(this);
            }

            /// <summary>
            /// Update refreshes this item's readings, then recursion reaches nested sub-hardware at
            /// any depth.
            /// </summary>
            public void VisitHardware(IHardware hardware)
            {
                hardware.Update();
                foreach (var subHardware in hardware.SubHardware)
                    subHardware.Accept(this);
            }

            public void VisitSensor(ISensor sensor) { }
            public void VisitParameter(IParameter parameter) { }
        }
    }
}
