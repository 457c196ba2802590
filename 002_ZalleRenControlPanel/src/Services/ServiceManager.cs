/*
 * Drives the Windows Service Control Manager for one fixed service name. GetState maps its status
 * onto ServiceState without throwing. Start, Stop and Restart issue commands and block the calling
 * thread until the target status is reached. Each method opens and disposes its own
 * ServiceController, so no status is cached between calls. Describe turns a state into a
 * Vietnamese UI label.
 */
using System.ServiceProcess;

namespace ZalleRen.ControlPanel.Services;

/// <summary>
/// NotInstalled has no ServiceControllerStatus counterpart. Unknown covers other errors and
/// statuses without a case, such as the pause-pending and continue-pending states.
/// </summary>
public enum ServiceState
{
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
    Paused,
    Unknown
}

/// <summary>
/// Điều khiển Windows Service (SCM) "ZalleRen" qua System.ServiceProcess — không
/// cần dựng command line/nssm thủ công, và GetState hoạt động ngay cả khi chưa cài service
/// (trả NotInstalled thay vì ném lỗi).
/// </summary>
public sealed class ServiceManager
{
    public const string ServiceName = "ZalleRen";
    /// <summary>
    /// If a wait of up to 30 seconds does not reach its status, System.ServiceProcess throws a
    /// timeout exception, which Start, Stop and Restart let through.
    /// </summary>
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(30);

    public ServiceState GetState()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status switch
            {
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.StartPending => ServiceState.StartPending,
                ServiceControllerStatus.StopPending => ServiceState.StopPending,
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Paused => ServiceState.Paused,
                _ => ServiceState.Unknown
            };
        }
        catch (InvalidOperationException)
        {
            // Reading Status for a service that does not exist throws InvalidOperationException,
            // which is read here as not installed.
            return ServiceState.NotInstalled;
        }
        catch
        {
            return ServiceState.Unknown;
        }
    }

    public void Start()
    {
        using var sc = new ServiceController(ServiceName);
        // A service that is already running or starting returns at once, so a repeated request
        // issues no second Start.
        if (sc.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending) return;
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
    }

    public void Stop()
    {
        using var sc = new ServiceController(ServiceName);
        if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending) return;
        sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
    }

    public void Restart()
    {
        using var sc = new ServiceController(ServiceName);
        // A stop is requested only if the service is not already stopped or stopping.
        if (sc.Status is not ServiceControllerStatus.Stopped and not ServiceControllerStatus.StopPending)
        {
            sc.Stop();
        }
        // This wait covers both a stop requested just now and one already in progress, so Start
        // runs only after the service is stopped.
        sc.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
        sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
    }

    public static string Describe(ServiceState state) => state switch
    {
        ServiceState.Running => "Đang chạy",
        ServiceState.Stopped => "Đã dừng",
        ServiceState.StartPending => "Đang khởi động…",
        ServiceState.StopPending => "Đang dừng…",
        ServiceState.Paused => "Tạm dừng",
        ServiceState.NotInstalled => "Chưa cài đặt",
        _ => "Không xác định"
    };
}
