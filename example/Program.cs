using System;
using InterfaceLink;
using UsbNativeLink;

// Gives the target a few bytes to answer with.
using (var dev = new UsbDevice())
{
    Console.WriteLine("UsbDevice.Open: " + dev.Open(0x067b, 0x25a1, 0xff));
    unsafe
    {
        byte* hello = stackalloc byte[] { 0x48, 0x69, 0x21 };
        Console.WriteLine("UsbDevice.Write: " + dev.Write(hello, 3));
    }
    dev.Close();
}

using (ILink bulk = new UsbBulkLink())
    Show("UsbBulkLink", bulk);
using (ILink serial = new UsbLink())
    Show("UsbLink", serial);

static void Show(string name, ILink link)
{
    Console.WriteLine(name + ".InitComm: " + link.InitComm());
    link.Abort();
    try
    {
        link.InitComm();
    }
    catch (LLLinkAbortedException e)
    {
        Console.WriteLine(name + ".InitComm after Abort: " + e.Message);
    }
}
