/*
 * Drives a Win32 communications handle using overlapped read and write structures, a critical
 * section and an abort event, all allocated in unmanaged memory by the constructor. The throw
 * helpers cancel and close the port before raising an exception, so no overlapped I/O is left
 * pending. Abort only signals the abort event, and Dispose(true) hands cleanup to
 * ReleaseResources.
 */
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System;
using InterfaceLink;
namespace UsbNativeLink
{
    public partial class UsbLink : ILink
	{
        private unsafe static char* DEFAULT_PORT;
        /// <summary>
        /// Holds INVALID_HANDLE_VALUE whenever the port is closed; the throw helpers test for it
        /// before cancelling and closing.
        /// </summary>
        private unsafe void* m_hCommPort;
        private unsafe _OVERLAPPED* m_pOverlapRead;
        private unsafe _OVERLAPPED* m_pOverlapWrite;
        private unsafe _RTL_CRITICAL_SECTION* m_pLock;
        private unsafe void* m_hAbortEvent;

        private unsafe void EX_THROW(string _Msg)
        {
            // The port is cancelled and closed before throwing so that no pending overlapped I/O
            // is left pointing at the structs. INVALID_HANDLE_VALUE marks it as closed, which
            // keeps repeat calls harmless. The error is read first, before those calls change it.
            uint lastError = WinWrappers.GetLastError();
            if (m_hCommPort != WinDefines.INVALID_HANDLE_VALUE)
            {
                WinWrappers.CancelIo(m_hCommPort);
                WinWrappers.CloseHandle(m_hCommPort);
                m_hCommPort = WinDefines.INVALID_HANDLE_VALUE;
            }
            throw new LLLinkException(string.Format("{0}. Last error: {1}", _Msg, lastError));
        }

        /// <summary>
        /// Lets a check read as one line; when the condition is true, EX_THROW always throws and
        /// never returns.
        /// </summary>
        private void IF_EX_THROW([MarshalAs(UnmanagedType.U1)] bool _Condition, string _Msg)
        {
            if (_Condition)
                EX_THROW(_Msg);
        }

        /// <summary>
        /// Tears the port down the same way as EX_THROW, but throws LLLinkAbortedException so
        /// callers can tell a user abort from a link failure.
        /// </summary>
        private unsafe void ABORT_EX_THROW()
        {
            if (m_hCommPort != WinDefines.INVALID_HANDLE_VALUE)
            {
                WinWrappers.CancelIo(m_hCommPort);
                WinWrappers.CloseHandle(m_hCommPort);
                m_hCommPort = WinDefines.INVALID_HANDLE_VALUE;
            }
            throw new LLLinkAbortedException("User Aborted");
        }

        private void IF_ABORT_EX_THROW([MarshalAs(UnmanagedType.U1)] bool _Condition)
        {
            if (_Condition)
                ABORT_EX_THROW();
        }

        public unsafe UsbLink()
		{
			m_hCommPort = WinDefines.INVALID_HANDLE_VALUE;
            // Allocated in unmanaged memory so the addresses handed to overlapped I/O cannot be
            // moved by the garbage collector.
            m_pOverlapRead = (_OVERLAPPED*)WinWrappers.@new(sizeof(_OVERLAPPED));
            m_pOverlapWrite = (_OVERLAPPED*)WinWrappers.@new(sizeof(_OVERLAPPED));
            m_pLock = (_RTL_CRITICAL_SECTION*)WinWrappers.@new(sizeof(_RTL_CRITICAL_SECTION));
            // Arguments select an auto-reset, initially unsignaled event, so one wait consumes a
            // single Abort signal.
            m_hAbortEvent = WinWrappers.CreateEventW(0, 0, 0, 0);
            if (m_pLock == null || m_pOverlapRead == null || m_pOverlapWrite == null)
                throw new Exception("Failed to allocate unmanaged memory");
            // The offset and internal fields must start at zero before the structures are used for
            // I/O.
            WinWrappers.RtlSecureZeroMemory(m_pOverlapRead, sizeof(_OVERLAPPED));
            WinWrappers.RtlSecureZeroMemory(m_pOverlapWrite, sizeof(_OVERLAPPED));
            // Manual-reset and initially unsignaled; the read event stays signaled until it is
            // explicitly reset.
            m_pOverlapRead->hEvent = WinWrappers.CreateEventW(0, 1, 0, 0);
			IF_EX_THROW( null == m_pOverlapRead->hEvent, "Failed to create overlapped read event");
            m_pOverlapWrite->hEvent = WinWrappers.CreateEventW(0, 1, 0, 0);
			IF_EX_THROW( null == m_pOverlapWrite->hEvent, "Failed to create overlapped write event");
			WinWrappers.InitializeCriticalSection( m_pLock );
			
		}

        public override unsafe void Abort()
        {
            Trace.WriteLine("LLLink::Abort()", Thread.CurrentThread.Name);
            
            // SetEvent returns 0 on failure, and EX_THROW then also closes the port.
            IF_EX_THROW(0 == WinWrappers.SetEvent(m_hAbortEvent), "Failed to set abort event");
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        /// <summary>
        /// IDisposable wrapper
        /// </summary>
        override public sealed void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
	}
}
