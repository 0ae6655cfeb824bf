using System;
using System.Management;

namespace WMI.Win32
{
    // Delegate to handle the Process events
    public delegate void ProcessEventHandler(Win32_Process proc);
}
