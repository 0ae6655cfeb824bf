using System.Management;

namespace WMI.Win32
{
    /// <summary>
    /// Watches WMI process events. DelegateController holds one as a field; nothing calls a member
    /// of it yet.
    /// </summary>
    public class ProcessWatcher : ManagementEventWatcher
    {
    }

    /// <summary>
    /// The WMI Win32_Process class, as the ProcessEventHandler delegate receives it.
    /// </summary>
    public class Win32_Process
    {
    }
}
