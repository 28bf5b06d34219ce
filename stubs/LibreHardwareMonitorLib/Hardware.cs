// Stand-in for LibreHardwareMonitorLib on this machine (Linux), where the registry does not serve that
// package. It holds only the members HardwareMonitorService calls, and reads this machine for real:
// /proc/stat and /proc/meminfo, System.Net.NetworkInformation and System.IO.DriveInfo. GPU and
// motherboard have no source here, so nothing of those kinds is listed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace LibreHardwareMonitor.Hardware
{
    /// <summary>
    /// This stub has only four kinds, unlike the library's enum, which also has motherboard, GPU,
    /// cooler and other kinds.
    /// </summary>
    public enum HardwareType { Cpu, Memory, Network, Storage }

    /// <summary>
    /// This stub has only Load and Data; the library's enum also has temperature, clock, voltage,
    /// fan and more.
    /// </summary>
    public enum SensorType { Load, Data }

    public interface IParameter { }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        float? Value { get; }
        SensorType SensorType { get; }
    }

    /// <summary>
    /// The library's interface has more members, such as Identifier and Parent; this stub keeps
    /// only these.
    /// </summary>
    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public class Computer : IComputer
    {
        private const float BytesPerGigabyte = 1024f * 1024 * 1024;
        private readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        /// <summary>
        /// This property and IsMotherboardEnabled are never read in this stub, whereas in the
        /// library they make Open list GPU and motherboard hardware.
        /// </summary>
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware => _hardware;

        public void Open()
        {
            if (IsCpuEnabled && File.Exists("/proc/stat"))
            {
                string model = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':')[1].Trim();
                _hardware.Add(new Hardware(HardwareType.Cpu, model ?? "CPU", CpuLoad(), ("CPU Total", SensorType.Load)));
            }
            if (IsMemoryEnabled && File.Exists("/proc/meminfo"))
            {
                _hardware.Add(new Hardware(HardwareType.Memory, "Memory", ReadMemory,
                    ("Memory", SensorType.Load), ("Memory Used", SensorType.Data), ("Memory Available", SensorType.Data)));
            }
            if (IsNetworkEnabled)
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    _hardware.Add(new Hardware(HardwareType.Network, nic.Name,
                        () => { var stats = nic.GetIPStatistics(); return new float?[] { stats.BytesSent / BytesPerGigabyte, stats.BytesReceived / BytesPerGigabyte }; },
                        ("Data Sent", SensorType.Data), ("Data Received", SensorType.Data)));
                }
            }
            if (IsStorageEnabled)
            {
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
                {
                    _hardware.Add(new Hardware(HardwareType.Storage, drive.Name,
                        () => new float?[] { 100f * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize },
                        ("Used Space", SensorType.Load)));
                }
            }
        }

        public void Close()
        {
            _hardware.Clear();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in _hardware)
                hardware.Accept(visitor);
        }

        /// <summary>
        /// Total load from the change of /proc/stat's first line since the last update; null on the
        /// first update and when no tick has passed since the last.
        /// </summary>
        private static Func<float?[]> CpuLoad()
        {
            long[] last = null;
            return () =>
            {
                long[] now = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
                // The first eight columns add up to all time (guest time is inside user time); the
                // fourth and fifth are idle and iowait.
                long total = last == null ? 0 : now.Sum() - last.Sum();
                float? load = null;
                if (total > 0)
                    load = 100f * (total - (now[3] + now[4] - last[3] - last[4])) / total;
                last = now;
                return new float?[] { load };
            };
        }

        private static float?[] ReadMemory()
        {
            var kilobytes = File.ReadLines("/proc/meminfo").Select(l => l.Split(':')).ToDictionary(p => p[0], p => long.Parse(p[1].Trim().Split(' ')[0]));
            float total = kilobytes["MemTotal"] * 1024f, available = kilobytes["MemAvailable"] * 1024f;
            return new float?[] { 100 * (total - available) / total, (total - available) / BytesPerGigabyte, available / BytesPerGigabyte };
        }
    }

    internal class Sensor : ISensor
    {
        public string Name { get; set; }
        public float? Value { get; set; }
        public SensorType SensorType { get; set; }
    }

    internal class Hardware : IHardware
    {
        private readonly Func<float?[]> _read;

        public Hardware(HardwareType hardwareType, string name, Func<float?[]> read, params (string Name, SensorType Type)[] sensors)
        {
            HardwareType = hardwareType;
            Name = name;
            _read = read;
            Sensors = Array.ConvertAll(sensors, s => (ISensor)new Sensor { Name = s.Name, SensorType = s.Type });
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors { get; }
        public IHardware[] SubHardware { get; } = Array.Empty<IHardware>();

        public void Update()
        {
            float?[] values = _read();
            for (int i = 0; i < Sensors.Length; i++)
                ((Sensor)Sensors[i]).Value = values[i];
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }
}
