/* Stand-in for libusb-1.0 with a USB device that has an XCP slave inside. It exports only the
 * libusb calls XCPonUSB makes. The device answers to the vendor and product id that the
 * environment variable XCP_USB_STUB gives as "vid:pid:port" (hex, hex, decimal); its bulk
 * transfers are carried to the XCP slave stand-in on UDP at 127.0.0.1:port: an OUT transfer
 * is one datagram, IN transfers hand out the slave's datagrams, a piece of at most the
 * requested length at a time, as a bulk pipe does. The tests build it with
 * gcc -shared -fPIC -o libusb-1.0.so.0 usbxcp.c and load it in place of the system's library. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <poll.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <sys/socket.h>

#define LIBUSB_ERROR_IO -1
#define LIBUSB_ERROR_NOT_FOUND -5
#define LIBUSB_ERROR_TIMEOUT -7

typedef struct {
    int sock, claimed;
    unsigned char in[65536];
    int inLen, inPos;
} device;

static int context;

int libusb_init(void **ctx)
{
    *ctx = &context;
    return 0;
}

void libusb_exit(void *ctx) { (void)ctx; }

void *libusb_open_device_with_vid_pid(void *ctx, unsigned short vid, unsigned short pid)
{
    const char *env = getenv("XCP_USB_STUB");
    unsigned int v, p, port;
    (void)ctx;
    if (!env || sscanf(env, "%x:%x:%u", &v, &p, &port) != 3 || v != vid || p != pid)
        return NULL;
    device *d = calloc(1, sizeof *d);
    struct sockaddr_in slave = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    d->sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (d->sock < 0 || connect(d->sock, (struct sockaddr *)&slave, sizeof slave) < 0) {
        close(d->sock);
        free(d);
        return NULL;
    }
    return d;
}

void libusb_close(void *handle)
{
    device *d = handle;
    close(d->sock);
    free(d);
}

/* the device has one interface (0) with one alternate setting (0) and the bulk endpoints 0x01
 * (OUT) and 0x81 (IN) */
int libusb_claim_interface(void *handle, int interfaceNo)
{
    if (interfaceNo != 0)
        return LIBUSB_ERROR_NOT_FOUND;
    ((device *)handle)->claimed = 1;
    return 0;
}

int libusb_release_interface(void *handle, int interfaceNo)
{
    (void)interfaceNo;
    ((device *)handle)->claimed = 0;
    return 0;
}

int libusb_set_interface_alt_setting(void *handle, int interfaceNo, int alternateSetting)
{
    (void)handle;
    return interfaceNo == 0 && alternateSetting == 0 ? 0 : LIBUSB_ERROR_NOT_FOUND;
}

int libusb_bulk_transfer(void *handle, unsigned char endpoint, unsigned char *data, int length,
                         int *transferred, unsigned int timeout)
{
    device *d = handle;
    *transferred = 0;
    if (!d->claimed)
        return LIBUSB_ERROR_IO;
    if (endpoint != 0x01 && endpoint != 0x81)
        return LIBUSB_ERROR_NOT_FOUND;
    if (!(endpoint & 0x80)) {
        if (send(d->sock, data, length, 0) != length)
            return LIBUSB_ERROR_IO;
        *transferred = length;
        return 0;
    }
    if (d->inPos == d->inLen) {
        struct pollfd pfd = { .fd = d->sock, .events = POLLIN };
        int ready;
        /* the runtime's signals (e.g. of its garbage collector) interrupt the wait */
        while ((ready = poll(&pfd, 1, timeout ? (int)timeout : -1)) < 0 && errno == EINTR)
            ;
        if (ready == 0)
            return LIBUSB_ERROR_TIMEOUT;
        d->inLen = ready < 0 ? -1 : (int)recv(d->sock, d->in, sizeof d->in, 0);
        d->inPos = 0;
        if (d->inLen < 0) {
            d->inLen = 0;
            return LIBUSB_ERROR_IO;
        }
    }
    int n = d->inLen - d->inPos < length ? d->inLen - d->inPos : length;
    memcpy(data, d->in + d->inPos, n);
    d->inPos += n;
    *transferred = n;
    return 0;
}
