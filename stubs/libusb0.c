/* Stand-in for libusb-win32 (libusb0.dll) and the target behind it, for machines that have
   neither. One bus holds one device 067b:25a1 with one configuration, whose vendor-class
   interface has a bulk OUT, a bulk IN and an interrupt endpoint. The target loops back: bytes
   written to its bulk OUT endpoint queue up, across opens and closes, and are read from its
   bulk IN endpoint. Structs are byte-packed as libusb-win32's usb.h has them, with its 32-bit
   unsigned long as on Windows. */
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 1)
struct usb_endpoint_descriptor { unsigned char bLength, bDescriptorType, bEndpointAddress, bmAttributes;
    unsigned short wMaxPacketSize; unsigned char bInterval, bRefresh, bSynchAddress;
    unsigned char *extra; int extralen; };
struct usb_interface_descriptor { unsigned char bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting,
    bNumEndpoints, bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface;
    struct usb_endpoint_descriptor *endpoint; unsigned char *extra; int extralen; };
struct usb_interface { struct usb_interface_descriptor *altsetting; int num_altsetting; };
struct usb_config_descriptor { unsigned char bLength, bDescriptorType; unsigned short wTotalLength;
    unsigned char bNumInterfaces, bConfigurationValue, iConfiguration, bmAttributes, MaxPower;
    struct usb_interface *interface; unsigned char *extra; int extralen; };
struct usb_device_descriptor { unsigned char bLength, bDescriptorType; unsigned short bcdUSB;
    unsigned char bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
    unsigned short idVendor, idProduct, bcdDevice;
    unsigned char iManufacturer, iProduct, iSerialNumber, bNumConfigurations; };
struct usb_device { struct usb_device *next, *prev; char filename[512]; struct usb_bus *bus;
    struct usb_device_descriptor descriptor; struct usb_config_descriptor *config; void *dev;
    unsigned char devnum, num_children; struct usb_device **children; };
struct usb_bus { struct usb_bus *next, *prev; char dirname[512]; struct usb_device *devices;
    unsigned int location; struct usb_device *root_dev; };
#pragma pack(pop)

enum { EP_OUT = 0x02, EP_IN = 0x81 };
static struct usb_endpoint_descriptor endpoints[] = {
    { 7, 5, EP_OUT, 2, 64 }, { 7, 5, EP_IN, 2, 64 }, { 7, 5, 0x83, 3, 8, 10 } };
static struct usb_interface_descriptor altsetting = { 9, 4, 0, 0, 3, 0xff, 0, 0, 0, endpoints };
static struct usb_interface interface = { &altsetting, 1 };
static struct usb_config_descriptor config = { 9, 2, 39, 1, 1, 0, 0x80, 50, &interface };
static struct usb_bus bus = { NULL, NULL, "bus-0" };
static struct usb_device device = { NULL, NULL, "\\\\.\\libusb0-0001--0x067b-0x25a1", &bus,
    { 18, 1, 0x200, 0, 0, 0, 64, 0x067b, 0x25a1, 0x100, 0, 0, 0, 1 }, &config };

typedef struct { int claimed; } usb_dev_handle;
static unsigned char queue[65536];
static int queued;
static char error[128];

static int fail(int code, const char *where, const char *what)
{
    strcpy(error, where);
    strcat(error, what);
    return code;
}

static int bad(usb_dev_handle *dev, int ep, int want, const char *where)
{
    if (!dev) return fail(-22, where, ": invalid device handle");
    if (!dev->claimed) return fail(-22, where, ": interface not claimed");
    return ep == want ? 0 : fail(-22, where, ": invalid endpoint");
}

void usb_init(void) {}
void usb_set_debug(int level) {}
int usb_find_busses(void) { return 1; }
int usb_find_devices(void) { bus.devices = &device; return 1; }
struct usb_bus *usb_get_busses(void) { return &bus; }
const char *usb_strerror(void) { return error; }

usb_dev_handle *usb_open(struct usb_device *dev)
{
    return dev == &device ? calloc(1, sizeof(usb_dev_handle)) : NULL;
}

int usb_close(usb_dev_handle *dev)
{
    if (!dev) return fail(-22, "usb_close", ": invalid device handle");
    free(dev);
    return 0;
}

int usb_set_configuration(usb_dev_handle *dev, int configuration)
{
    if (!dev || configuration != config.bConfigurationValue)
        return fail(-22, "usb_set_configuration", ": invalid device handle or configuration");
    return 0;
}

int usb_claim_interface(usb_dev_handle *dev, int number)
{
    if (!dev || number != altsetting.bInterfaceNumber)
        return fail(-22, "usb_claim_interface", ": invalid device handle or interface");
    dev->claimed = 1;
    return 0;
}

int usb_release_interface(usb_dev_handle *dev, int number)
{
    if (!dev || !dev->claimed || number != altsetting.bInterfaceNumber)
        return fail(-22, "usb_release_interface", ": interface not claimed");
    dev->claimed = 0;
    return 0;
}

int usb_bulk_write(usb_dev_handle *dev, int ep, char *bytes, int size, int timeout)
{
    if (bad(dev, ep, EP_OUT, "usb_bulk_write")) return -22;
    if (size > (int)sizeof queue - queued) return fail(-116, "usb_bulk_write", ": timeout");
    memcpy(queue + queued, bytes, size);
    queued += size;
    return size;
}

int usb_bulk_read(usb_dev_handle *dev, int ep, char *bytes, int size, int timeout)
{
    if (bad(dev, ep, EP_IN, "usb_bulk_read")) return -22;
    if (!queued) return fail(-116, "usb_bulk_read", ": timeout");
    if (size > queued) size = queued;
    memcpy(bytes, queue, size);
    memmove(queue, queue + size, queued -= size);
    return size;
}
