    using System;
    using System.Runtime.InteropServices;

    namespace UsbNativeLink
    {
        /// <summary>
        /// An object that represents a win32 event, that can be waited on or signaled, 
        /// this is largely used for abort signaling in the link commands
        /// </summary>
        public class EventHandle : IDisposable
        {
            /// <summary>
            /// Raw Win32 event handle, created unsignaled and auto-reset, so a successful
            /// IsSignaled() consumes the signal.
            /// </summary>
            unsafe void* Event;

            /// <summary>
            /// Construcs an event object, Throws an exception on faiulre to create the win32 event
            /// </summary>
            public unsafe EventHandle()
            {
                // Arguments are default security, auto-reset, initially unsignaled and unnamed; a
                // null return means creation failed.
                Event = WinWrappers.CreateEventW(0, 0, 0, 0);
                if (Event == null) throw new Exception("Failed to create event");
            }

            private unsafe void CloseEvent()
            {
                WinWrappers.CloseHandle(Event);
                Event = null;
            }
            /// <summary>
            /// Signals the event
            /// </summary>
            public unsafe void Set()
            {
                WinWrappers.SetEvent(Event);
            }
            /// <summary>
            /// Tests whether the event is signaled or not
            /// </summary>
            /// <returns><value>true</value> if the event is signaled, otherwise <value>false</value></returns>
            [return: MarshalAs(UnmanagedType.U1)]
            public unsafe bool IsSignaled()
            {
                // A zero timeout polls without blocking. Because the event is auto-reset, a true
                // result also clears it, so a second call returns false until Set() runs again.
                return (WinWrappers.WaitForSingleObject(Event, 0) == WinDefines.WAIT_OBJECT_0);
            }

            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                // Only an explicit Dispose closes the handle; no finalizer is declared, so a
                // dropped instance keeps its handle.
                if (disposing)
                {
                    CloseEvent();
                }
            }
            /// <summary>
            /// IDisposable wrapper
            /// </summary>
            public void Dispose()
            {
                Dispose(true);     
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// An object that represents an area of Native Code RAM
        /// </summary>
        public class ByteBuf : IDisposable
        {
            /// <summary>
            /// Allocates native code RAM
            /// </summary>
            /// <param name="len">Length to allocate</param>
            public unsafe ByteBuf(uint len)
            {
                Len = len;
                // Native memory that the GC does not track; it stays valid until Dispose frees it,
                // and a null result throws before any caller can see Buf.
                Buf = (byte*)WinWrappers.malloc(len);
                if (Buf == null) throw new Exception("Failed to allocate native RAM");
            }

            private unsafe void FreeBuffer()
            {
                    // Buf is cleared after freeing, so a second Dispose frees null, which does nothing.
                    WinWrappers.free(Buf);
                    Buf = null;
            }

            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    FreeBuffer();
                }
            }

            /// <summary>
            /// IDisposable wrapper
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// A pointer (in native RAM) for this buffer
            /// </summary>
            unsafe public byte* Buf;
            /// <summary>
            /// Specifies the length for this buffer
            /// </summary>
            public uint Len;
        }
    }
