/*
 * Start and stop contract, implemented by HardwareMonitorService alongside IHostedService.
 */
using System.Threading;
using System.Threading.Tasks;

public interface IHardwareMonitorService
{
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
