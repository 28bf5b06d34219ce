/*
 * Hosts the sensor monitor as a background service under the generic host, so it can run as a
 * Windows Service or as a console app.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace HardwareMonitor
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<HardwareMonitorService>();
                })
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    // Optional, so a missing file leaves the built-in defaults in place. A reload
                    // changes only values that are read afterwards, which excludes the interval
                    // and the file path.
                    config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                })
                .ConfigureLogging(logging =>
                {
                    // Replaces the default providers so that log output goes to the console only.
                    logging.ClearProviders();
                    logging.AddConsole();
                })
                .UseWindowsService();
    }
}
