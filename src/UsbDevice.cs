using System.Runtime.InteropServices;
using System;
using UsbNativeLink;

    /// <summary>
    /// Holds at most one libusb device handle with the claimed interface and the bulk IN and OUT
    /// endpoints found on it.
    /// </summary>
    public class UsbDevice : IDisposable
    {
        unsafe usb_dev_handle* Device;
        bool interface_claimed;
        int rx_timeout;
        int tx_timeout;
        int dev_config;
        int dev_intf;
        int dev_ep_in;
        int dev_ep_out;

       public unsafe UsbDevice()
       {
           // Sentinels: null means not open, and -1 means no configuration, interface or endpoint
           // has been chosen yet.
           Device = null;
           interface_claimed = false;
           // Timeouts are in milliseconds and go straight to usb_bulk_read and usb_bulk_write.
           rx_timeout = 1000;
           tx_timeout = 5000;
           dev_config = -1;
           dev_intf = -1;
           dev_ep_in = -1;
           dev_ep_out = -1;
           // libusb must be initialised before any other libusb call made through this object.
           WinWrappers.usb_init();
           // 255 asks for maximum libusb debug output on every instance.
           WinWrappers.usb_set_debug(255);
       }

       private void DisposeDevice() { Close(); }

       private void FinalizeDevice()
       {
           Close();
       }

       /// <summary>
       /// Close an open usb connection
       /// </summary>
       public unsafe void Close()
       {
           if (Device != null)
           {
               // The interface is released before the handle is closed, because after usb_close
               // there is no handle left to release it with.
               if (interface_claimed)
               {
                   WinWrappers.usb_release_interface(Device, dev_intf);
                   interface_claimed = false;
               }
               WinWrappers.usb_close(Device);
               Device = null;
           }
       }

       /// <summary>
       /// Open the first device with the given ids that has an interface of the given class with a
       /// bulk IN and a bulk OUT endpoint, and claim that interface
       /// </summary>
       /// <param name="vid">The vendor id</param>
       /// <param name="pid">The product id</param>
       /// <param name="intf_class">The interface class</param>
       /// <returns><value>true</value> if the device was opened, otherwise <value>false</value></returns>
       [return: MarshalAs(UnmanagedType.U1)]
       public unsafe bool Open(int vid, int pid, int intf_class)
       {
           Close();
           WinWrappers.usb_find_busses();
           WinWrappers.usb_find_devices();

           for (usb_bus* bus = WinWrappers.usb_get_busses(); bus != null; bus = bus->next)
           {
               for (usb_device* dev = bus->devices; dev != null; dev = dev->next)
               {
                   if (dev->descriptor.idVendor != vid || dev->descriptor.idProduct != pid)
                       continue;

                   for (int c = 0; c < dev->descriptor.bNumConfigurations; c++)
                   {
                       usb_config_descriptor* config = &dev->config[c];
                       for (int i = 0; i < config->bNumInterfaces; i++)
                       {
                           for (int a = 0; a < config->@interface[i].num_altsetting; a++)
                           {
                               usb_interface_descriptor* if_desc = &config->@interface[i].altsetting[a];
                               if (if_desc->bInterfaceClass != intf_class || !FindEndpoints(if_desc))
                                   continue;

                               dev_config = config->bConfigurationValue;
                               dev_intf = if_desc->bInterfaceNumber;
                               Device = WinWrappers.usb_open(dev);
                               if (Device != null &&
                                   WinWrappers.usb_set_configuration(Device, dev_config) >= 0 &&
                                   WinWrappers.usb_claim_interface(Device, dev_intf) >= 0)
                               {
                                   interface_claimed = true;
                                   return true;
                               }
                               Close();
                               return false;
                           }
                       }
                   }
               }
           }
           return false;
       }

       /// <summary>
       /// Tests wether a usb connection is open or not
       /// </summary>
       /// <returns><value>true</value> if the device is open, otherwise <value>false</value></returns>
       [return: MarshalAs(UnmanagedType.U1)]
       public unsafe bool IsOpen()
       {
           return (Device != null);
       }
       /// <summary>
       /// Read from the target via usb
       /// </summary>
       /// <param name="buf">A pointer to the buffer to be filled in native RAM</param>
       /// <param name="maxlen">The maximum number of bytes to read</param>
       /// <returns> The number of bytes actually read, on timeout, zero is returned</returns>
       public unsafe uint Read(byte* buf, uint maxlen)
       {
           // With no open device, Device is null and dev_ep_in is -1; Read does not check either
           // before the call.
           int timeout_result = WinWrappers.usb_bulk_read(Device, dev_ep_in, (sbyte*)buf, (int)maxlen, rx_timeout);

           // A timeout is not considered an error. In this case just
           // return 0.
           if (timeout_result == -116)
               return 0;
           else if (timeout_result < 0)
               throw new LLLinkException(string.Format("USB read error: {0}", new string(WinWrappers.usb_strerror())));
           else
               return (uint)timeout_result;
       }
       /// <summary>
       /// Write to the target via usb
       /// </summary>
       /// <param name="buf">A pointer to the buffer to write in native RAM</param>
       /// <param name="len">The number of bytes to write</param>
       /// <returns> The number of bytes actually written, on timeout, zero is returned</returns>
       public unsafe uint Write(byte* buf, uint len)
       {
           // The length is cast to int, so a len above int.MaxValue arrives as a negative count.
           int timeout_result = WinWrappers.usb_bulk_write(Device, dev_ep_out, (sbyte*)buf, (int)len, tx_timeout);

           // A timeout is not considered an error. In this case just
           // return 0.
           if (timeout_result == -116)
               return 0;
           else if (timeout_result < 0)
               throw new LLLinkException(string.Format("USB write error: {0}", new string(WinWrappers.usb_strerror())));
           else
               return (uint)timeout_result;
       }

       [return: MarshalAs(UnmanagedType.U1)]
       private unsafe bool FindEndpoints(usb_interface_descriptor* if_desc)
       {
           // The endpoints are reset so a failed search never leaves values from an earlier
           // interface.
           dev_ep_in = -1;
           dev_ep_out = -1;

           for (int i = 0; i < if_desc->bNumEndpoints; i++)
           {
               usb_endpoint_descriptor* ep_desc = &if_desc->endpoint[i];

               // Only interested in bulk endpoints.
               if ((ep_desc->bmAttributes & 0x3) != WinDefines.USB_ENDPOINT_TYPE_BULK)
                   continue;

               byte ep = ep_desc->bEndpointAddress;

               // The direction bit set means IN, that is device to host. If several bulk endpoints
               // share a direction, the last one found wins.
               if ((ep & WinDefines.USB_ENDPOINT_DIR_MASK) != 0)
                   dev_ep_in = ep;
               else
                   dev_ep_out = ep;

           }

           // Succeeds only with one bulk endpoint in each direction; otherwise at least one stays
           // -1.
           return (dev_ep_in != -1 && dev_ep_out != -1);
       }

       protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
       {
           if (disposing)
           {
               DisposeDevice();
           }
           else
               FinalizeDevice();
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
