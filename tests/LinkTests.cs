using System;
using System.IO;
using UsbNativeLink;
using Xunit;

// The stand-ins hold process-wide state: the target's queue and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class UsbBulkLinkTests
{
    [Fact]
    public void InitCommAnswersOnceTheTargetHasData()
    {
        using (var link = new UsbBulkLink())
        {
            Assert.Equal(0, link.InitComm());
            using (var dev = new UsbDevice())
            {
                byte* data = stackalloc byte[] { 1, 2, 3 };
                Assert.True(dev.Open(0x067b, 0x25a1, 0xff));
                Assert.Equal(3u, dev.Write(data, 3));
                dev.Close();
            }
            Assert.Equal(1, link.InitComm());
            Assert.Equal(0, link.InitComm());
            // The using disposes it once more, which must free nothing twice.
            link.Dispose();
        }
    }

    [Fact]
    public void AbortFailsOnlyTheNextInitComm()
    {
        using (var link = new UsbBulkLink())
        {
            link.Abort();
            Assert.Throws<LLLinkAbortedException>(() => link.InitComm());
            Assert.Equal(0, link.InitComm());
        }
    }
}

public unsafe class UsbDeviceTests
{
    [Fact]
    public void OpensOnlyTheTargetsIdsAndInterfaceClass()
    {
        using (var dev = new UsbDevice())
        {
            Assert.False(dev.Open(0x067b, 0x1234, 0xff));
            Assert.False(dev.Open(0x067b, 0x25a1, 0x03));
            Assert.False(dev.IsOpen());
            Assert.True(dev.Open(0x067b, 0x25a1, 0xff));
            Assert.True(dev.IsOpen());
        }
    }

    [Fact]
    public void ReadsBackWhatItWroteAndZeroOnATimeout()
    {
        using (var dev = new UsbDevice())
        {
            byte* buf = stackalloc byte[] { 7, 8, 9, 0, 0, 0, 0, 0 };
            Assert.True(dev.Open(0x067b, 0x25a1, 0xff));
            Assert.Equal(3u, dev.Write(buf, 3));
            Assert.Equal(3u, dev.Read(buf + 3, 5));
            Assert.Equal(new byte[] { 7, 8, 9, 7, 8, 9 }, new Span<byte>(buf, 6).ToArray());
            Assert.Equal(0u, dev.Read(buf, 8));
        }
    }

    [Fact]
    public void ReadOnADeviceNeverOpenedThrowsLibusbsError()
    {
        using (var dev = new UsbDevice())
        {
            var e = Assert.Throws<LLLinkException>(() => { byte b; return dev.Read(&b, 1); });
            Assert.Matches("^USB read error: .+", e.Message);
        }
    }
}

public class UsbLinkTests
{
    [Fact]
    public void InitCommAnswersWhenThePortHoldsBytes()
    {
        string was = Directory.GetCurrentDirectory(), port = Directory.CreateTempSubdirectory().FullName;
        Directory.SetCurrentDirectory(port);
        try
        {
            using (var link = new UsbLink())
            {
                Assert.Equal(0, link.InitComm());
                File.WriteAllBytes("COM1", new byte[0]);
                Assert.Equal(0, link.InitComm());
                File.WriteAllBytes("COM1", new byte[] { 0x55 });
                Assert.Equal(1, link.InitComm());
                link.Dispose();
            }
        }
        finally
        {
            Directory.SetCurrentDirectory(was);
            Directory.Delete(port, true);
        }
    }

    [Fact]
    public void AbortFailsOnlyTheNextInitComm()
    {
        using (var link = new UsbLink())
        {
            link.Abort();
            Assert.Throws<LLLinkAbortedException>(() => link.InitComm());
            Assert.Equal(0, link.InitComm());
        }
    }
}
