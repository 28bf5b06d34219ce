/*
 * Builds the program's host with a temporary file path and an interval setting of 1. It then polls
 * that file until it holds CPU and memory readings with values, stops the host, and asserts on the
 * last readings it parsed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareMonitor.Tests
{
    public class HardwareMonitorServiceTests
    {
        /// <summary>
        /// These are the property names, in order, that every written entry must have.
        /// HasCpuAndMemory compares them with SequenceEqual, so a missing, extra or reordered
        /// property fails the check.
        /// </summary>
        private static readonly string[] Fields = { "HardwareType", "HardwareName", "SensorName", "Value", "DataType" };

        [Fact]
        public async Task HostWritesCpuAndMemoryReadingsOfThisMachine()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sensorData.json");
            using var host = Program.CreateHostBuilder(new[] { "--SensorDataFilePath=" + path, "--DataCollectionIntervalSeconds=1" }).Build();
            await host.StartAsync();

            // The first CPU load is null: it needs two updates, so wait for a later write.
            JArray readings = null;
            // The loop makes at most 100 tries with a 200 ms delay each, which gives the host
            // about 20 seconds before the assert runs on whatever was parsed last.
            for (int i = 0; i < 100 && !HasCpuAndMemory(readings); i++)
            {
                await Task.Delay(200);
                try
                {
                    readings = JArray.Parse(File.ReadAllText(path));
                }
                catch (Exception ex) when (ex is IOException || ex is JsonException)
                {
                    // Not written yet, or caught halfway through a write.
                }
            }
            await host.StopAsync();

            // On failure, the message shows the last parsed readings, or the path if the file was
            // never parsed.
            Assert.True(HasCpuAndMemory(readings), readings?.ToString() ?? "no file at " + path);
        }

        private static bool HasCpuAndMemory(JArray readings)
        {
            if (readings == null)
                return false;
            var entries = readings.Cast<JObject>().ToList();
            // Only CPU and memory entries must have non-null values; network and storage entries
            // may hold null but still need the five fields.
            var cpuAndMemory = entries.Where(e => (string)e["HardwareType"] is "Cpu" or "Memory").ToList();
            return entries.All(e => e.Properties().Select(p => p.Name).SequenceEqual(Fields))
                && cpuAndMemory.Any(e => (string)e["HardwareType"] == "Cpu")
                && cpuAndMemory.Any(e => (string)e["HardwareType"] == "Memory")
                && cpuAndMemory.All(e => e["Value"].Type != JTokenType.Null);
        }
    }
}
