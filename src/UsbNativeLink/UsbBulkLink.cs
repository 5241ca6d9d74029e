using System.Runtime.InteropServices;
using System;
using InterfaceLink;
    namespace UsbNativeLink
    {
        /// <summary>
        /// An object that represents a link to the target via USB.
        /// </summary>
        public class UsbBulkLink : ILink
        {
            /// <summary>
            /// Abort() sets this event from any thread, and InitComm consumes it on its next poll.
            /// </summary>
            readonly EventHandle AbortEvent;
            readonly UsbDevice UsbDev;
            readonly ByteBuf RxBuffer;
            uint CurRxLen;
            /// <summary>
            /// Creates the link; InitComm opens the device
            /// </summary>
            public UsbBulkLink()
            {
                AbortEvent = new EventHandle();
                UsbDev = new UsbDevice();
                RxBuffer = new ByteBuf(4096);
            }
#region Destructor
            private void DisposeLink()
            {
            }
#endregion
            /// <summary>
            /// See ILink Interface documentation
            /// </summary>
            /// <returns></returns>
            public override unsafe int InitComm()
            {

                // The abort is checked before any USB work, so a pending abort fails fast and also
                // clears the event.
                if (AbortEvent.IsSignaled())
                    throw new LLLinkAbortedException("User Aborted");

                // Attempt to open the USB device
                if (!UsbDev.IsOpen() &&
                    !UsbDev.Open(0x067b, 0x25a1, 0xff))
                {
                    // 0 means the device could not be opened; an already open device is reused
                    // without reopening.
                    return 0;
                }

                // Read from the target to test that it is working.
                // The rx data will cached.
                CurRxLen = UsbDev.Read(RxBuffer.Buf, RxBuffer.Len);

                return CurRxLen == 0 ? 0 : 1;
            }

            /// <summary>
            /// See ILink Interface documentation
            /// </summary>
            public override void Abort()
            {
                AbortEvent.Set();
            }

            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if (disposing)
                {
                    try
                    {
                        DisposeLink();
                    }
                    finally
                    {
                        try
                        {
                            // The nested finally blocks make sure each resource is released even
                            // if an earlier release throws. The buffer goes first, then the
                            // device, then the event.
                            RxBuffer.Dispose();
                        }
                        finally
                        {
                            try
                            {
                                UsbDev.Dispose();
                            }
                            finally
                            {
                                AbortEvent.Dispose();
                            }
                        }
                    }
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
