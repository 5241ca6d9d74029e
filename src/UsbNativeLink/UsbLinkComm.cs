using System.Runtime.InteropServices;
using InterfaceLink;
namespace UsbNativeLink
{
    public partial class UsbLink : ILink
    {
        unsafe static UsbLink()
        {
            // A native wide string, as CreateFileW takes it; it lives as long as the process.
            DEFAULT_PORT = (char*)Marshal.StringToHGlobalUni(@"\\.\COM1");
        }

        /// <summary>
        /// See ILink Interface documentation
        /// </summary>
        /// <returns></returns>
        public override unsafe int InitComm()
        {
            // A pending abort fails fast and, the event being auto-reset, also clears it.
            IF_ABORT_EX_THROW(WinWrappers.WaitForSingleObject(m_hAbortEvent, 0) == WinDefines.WAIT_OBJECT_0);

            // Attempt to open the port; an already open port is reused.
            if (m_hCommPort == WinDefines.INVALID_HANDLE_VALUE)
            {
                m_hCommPort = WinWrappers.CreateFileW(DEFAULT_PORT, WinDefines.GENERIC_READ | WinDefines.GENERIC_WRITE,
                    0, 0, WinDefines.OPEN_EXISTING, WinDefines.FILE_FLAG_OVERLAPPED, 0);
                if (m_hCommPort == WinDefines.INVALID_HANDLE_VALUE)
                    return 0;
            }

            // Read from the target to test that it is working.
            byte rx;
            uint len = 0;
            WinWrappers.ResetEvent(m_pOverlapRead->hEvent);
            if (0 == WinWrappers.ReadFile(m_hCommPort, &rx, 1, &len, m_pOverlapRead))
            {
                IF_EX_THROW(WinWrappers.GetLastError() != WinDefines.ERROR_IO_PENDING, "Failed to read from port");
                if (WinWrappers.WaitForSingleObject(m_pOverlapRead->hEvent, 1000) != WinDefines.WAIT_OBJECT_0)
                {
                    // The cancelled read is waited out so that nothing writes into rx after return.
                    WinWrappers.CancelIo(m_hCommPort);
                    WinWrappers.GetOverlappedResult(m_hCommPort, m_pOverlapRead, &len, 1);
                    return 0;
                }
                IF_EX_THROW(0 == WinWrappers.GetOverlappedResult(m_hCommPort, m_pOverlapRead, &len, 0), "Failed to complete read from port");
            }

            return len == 0 ? 0 : 1;
        }

        private unsafe void ReleaseResources()
        {
            // A second Dispose finds the native memory already freed and releases nothing twice.
            if (m_pLock == null)
                return;
            if (m_hCommPort != WinDefines.INVALID_HANDLE_VALUE)
            {
                WinWrappers.CancelIo(m_hCommPort);
                WinWrappers.CloseHandle(m_hCommPort);
                m_hCommPort = WinDefines.INVALID_HANDLE_VALUE;
            }
            WinWrappers.CloseHandle(m_pOverlapRead->hEvent);
            WinWrappers.CloseHandle(m_pOverlapWrite->hEvent);
            WinWrappers.CloseHandle(m_hAbortEvent);
            WinWrappers.DeleteCriticalSection(m_pLock);
            WinWrappers.delete(m_pOverlapRead);
            WinWrappers.delete(m_pOverlapWrite);
            WinWrappers.delete(m_pLock);
            m_pOverlapRead = m_pOverlapWrite = null;
            m_pLock = null;
        }
    }
}
