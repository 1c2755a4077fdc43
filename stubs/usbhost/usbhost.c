/*
 * Stand-in for Windows' USB stack with BRADEDEX M1 devices on it, so that the program runs under
 * Mono on Linux. It is not a USB host: each subfolder of the folder named by $M1_DEVICES is one
 * plugged-in M1, named by its serial, and the files in it are the files on the device.
 *
 * build.sh builds it into one library under four names, which Mono loads for "setupapi.dll",
 * "winusb.dll", "kernel32" and "user32.dll". Only the functions that the program calls are here.
 */
#include <dirent.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>
#include <X11/Xlib.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

/* {fe231700-2406-4a12-a263-6a7b8000ce98}, the interface class of the M1 */
static const GUID M1_GUID = { 0xfe231700, 0x2406, 0x4a12, { 0xa2, 0x63, 0x6a, 0x7b, 0x80, 0x00, 0xce, 0x98 } };

#define MAX_DEVICES 64
#define NAME_LEN 256

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- devices ---- */

typedef struct { int count; char names[MAX_DEVICES][NAME_LEN]; } device_list;

static int compare_names(const void *a, const void *b) { return strcmp(a, b); }

/* the device folders present now, sorted */
static void scan_devices(device_list *list)
{
    const char *root = getenv("M1_DEVICES");
    DIR *dir = root ? opendir(root) : NULL;
    struct dirent *entry;
    char path[2 * NAME_LEN];
    struct stat st;

    list->count = 0;
    while (dir && (entry = readdir(dir)) && list->count < MAX_DEVICES) {
        snprintf(path, sizeof path, "%s/%s", root, entry->d_name);
        if (entry->d_name[0] != '.' && stat(path, &st) == 0 && S_ISDIR(st.st_mode))
            snprintf(list->names[list->count++], NAME_LEN, "%s", entry->d_name);
    }
    if (dir)
        closedir(dir);
    qsort(list->names, list->count, NAME_LEN, compare_names);
}

/* whether the device's folder is one that scan_devices lists */
static int device_present(const char *serial)
{
    const char *root = getenv("M1_DEVICES");
    char path[2 * NAME_LEN];
    struct stat st;

    snprintf(path, sizeof path, "%s/%s", root ? root : "", serial);
    return root && serial[0] && serial[0] != '.' && !strchr(serial, '/') && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static void device_path(const char *serial, char *path, size_t size)
{
    snprintf(path, size, "\\\\?\\usb#vid_1234&pid_5678#%s#{fe231700-2406-4a12-a263-6a7b8000ce98}", serial);
}

static void device_file(const char *serial, const char *name, char *path, size_t size)
{
    snprintf(path, size, "%s/%s/%s", getenv("M1_DEVICES"), serial, name);
}

/* ---- setupapi: device interfaces and the device tree ---- */

/* Device instances: the host controller, the root hub below it, and one M1 each from DEVINST_M1
   on, numbered in the order they were first seen. */
#define DEVINST_HOST_CONTROLLER 1
#define DEVINST_ROOT_HUB 2
#define DEVINST_M1 100
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0x0D

static device_list seen;

typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; } SP_DEVINFO_DATA;

void *SetupDiGetClassDevs(const GUID *guid, const char *enumerator, void *hwndParent, int flags)
{
    device_list *list = malloc(sizeof *list);
    scan_devices(list);
    return list;
}

int SetupDiEnumDeviceInterfaces(device_list *list, void *devInfo, const GUID *guid, int index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (memcmp(guid, &M1_GUID, sizeof(GUID)) != 0 || index < 0 || index >= list->count)
        return 0;
    data->InterfaceClassGuid = M1_GUID;
    data->Flags = 1;
    data->Reserved = index + 1;
    return 1;
}

static uint32_t devinst_of(const char *serial)
{
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < seen.count && strcmp(seen.names[i], serial) != 0)
        i++;
    if (i == seen.count && seen.count < MAX_DEVICES)
        snprintf(seen.names[seen.count++], NAME_LEN, "%s", serial);
    pthread_mutex_unlock(&lock);
    return DEVINST_M1 + i;
}

int SetupDiGetDeviceInterfaceDetail(device_list *list, SP_DEVICE_INTERFACE_DATA *data, char *detail, int detailSize, int *requiredSize, SP_DEVINFO_DATA *devInfo)
{
    const char *serial = list->names[data->Reserved - 1];
    char path[2 * NAME_LEN];
    device_path(serial, path, sizeof path);
    int needed = 4 + strlen(path) + 1;

    if (requiredSize)
        *requiredSize = needed;
    if (devInfo) {
        devInfo->ClassGuid = M1_GUID;
        devInfo->DevInst = devinst_of(serial);
    }
    if (!detail || detailSize < needed)
        return 0;
    strcpy(detail + 4, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_list *list)
{
    free(list);
    return 1;
}

int CM_Get_Parent(uintptr_t *parent, uint32_t devInst, int flags)
{
    if (devInst == DEVINST_HOST_CONTROLLER)
        return CR_NO_SUCH_DEVNODE;
    *parent = devInst == DEVINST_ROOT_HUB ? DEVINST_HOST_CONTROLLER : DEVINST_ROOT_HUB;
    return CR_SUCCESS;
}

int CM_Get_Device_ID(uintptr_t devInst, char *buffer, int bufferLen, int flags)
{
    if (devInst == DEVINST_HOST_CONTROLLER)
        snprintf(buffer, bufferLen, "PCI\\VEN_8086&DEV_A36D&SUBSYS_00000000&REV_10\\3&11583659&0&A0");
    else if (devInst == DEVINST_ROOT_HUB)
        snprintf(buffer, bufferLen, "USB\\ROOT_HUB30\\4&2F1E6A1&0&0");
    else if (devInst - DEVINST_M1 < (uintptr_t)seen.count)
        snprintf(buffer, bufferLen, "USB\\VID_1234&PID_5678\\%s", seen.names[devInst - DEVINST_M1]);
    else
        return CR_NO_SUCH_DEVNODE;
    return CR_SUCCESS;
}

/* ---- kernel32: opening a device ---- */

/* The serial is the third part of the device path, between the second and third '#'. */
static int serial_of_path(const char *path, char *serial)
{
    const char *start = strchr(path, '#');
    start = start ? strchr(start + 1, '#') : NULL;
    const char *end = start ? strchr(start + 1, '#') : NULL;
    if (!end || end - start - 1 >= NAME_LEN)
        return 0;
    memcpy(serial, start + 1, end - start - 1);
    serial[end - start - 1] = 0;
    return 1;
}

static char open_serials[1024][NAME_LEN];

intptr_t CreateFile(const char *path, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *templateFile)
{
    char serial[NAME_LEN], folder[2 * NAME_LEN];
    if (!serial_of_path(path, serial) || !device_present(serial))
        return -1;
    device_file(serial, "", folder, sizeof folder);
    int fd = open(folder, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    if (fd < 0 || fd >= 1024)
        return -1;
    snprintf(open_serials[fd], NAME_LEN, "%s", serial);
    return fd;
}

/* ---- winusb: the M1 protocol ---- */

#define PIPE_BULK_IN 0x81
#define PIPE_BULK_OUT 0x02
#define PIPE_INTERRUPT_IN 0x83

#define CMD_READ 0x01
#define CMD_WRITE 0x02
#define CMD_FILE_INFO 0x03
#define CMD_DIRECTORY 0x04
#define CMD_TRANSFER_LENGTH 0x05
#define CMD_DELETE 0x06

#define ERR_NO_FILE 0x01
#define ERR_UNKNOWN_COMMAND 0x02

typedef struct {
    char serial[NAME_LEN];
    uint8_t status[2];
    int status_ready;
    uint8_t *answer;            /* bulk IN: what the last command answers */
    size_t answer_len, answer_pos;
    char write_name[NAME_LEN];  /* bulk OUT: the file of an accepted write */
    uint8_t *write_data;
    size_t write_size, write_len;
    int writing;
    uint32_t transfer_length;
} usb_interface;

typedef struct { uint8_t bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints,
                 bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface; } USB_INTERFACE_DESCRIPTOR;
typedef struct { int PipeType; uint8_t PipeId; uint16_t MaximumPacketSize; uint8_t Interval; } WINUSB_PIPE_INFORMATION;
typedef struct __attribute__((packed)) { uint8_t RequestType, Request; uint16_t Value, Index, Length; } WINUSB_SETUP_PACKET;

int WinUsb_Initialize(intptr_t fd, usb_interface **handle)
{
    if (fd < 0 || fd >= 1024 || !open_serials[fd][0])
        return 0;
    usb_interface *usb = calloc(1, sizeof *usb);
    strcpy(usb->serial, open_serials[fd]);
    *handle = usb;
    return 1;
}

int WinUsb_QueryInterfaceSettings(usb_interface *usb, uint8_t alternate, USB_INTERFACE_DESCRIPTOR *descriptor)
{
    memset(descriptor, 0, sizeof *descriptor);
    descriptor->bLength = 9;
    descriptor->bDescriptorType = 4;
    descriptor->bNumEndpoints = 3;
    descriptor->bInterfaceClass = 0xFF;
    return 1;
}

int WinUsb_QueryPipe(usb_interface *usb, uint8_t alternate, uint8_t index, WINUSB_PIPE_INFORMATION *pipe)
{
    static const uint8_t ids[] = { PIPE_BULK_IN, PIPE_BULK_OUT, PIPE_INTERRUPT_IN };
    static const int types[] = { 2, 2, 3 }; /* bulk, bulk, interrupt */
    if (index >= 3)
        return 0;
    pipe->PipeType = types[index];
    pipe->PipeId = ids[index];
    pipe->MaximumPacketSize = 64;
    pipe->Interval = index == 2 ? 1 : 0;
    return 1;
}

int WinUsb_SetPipePolicy(usb_interface *usb, uint8_t pipe, uint32_t policy, uint32_t length, void *value)
{
    return 1;
}

static int answer(usb_interface *usb, uint8_t error, uint8_t *data, size_t len)
{
    free(usb->answer);
    usb->status[0] = 0;
    usb->status[1] = error;
    usb->status_ready = 1;
    usb->answer = data;
    usb->answer_len = len;
    usb->answer_pos = 0;
    return 1;
}

static uint8_t *le32(uint8_t *p, uint32_t v)
{
    p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24;
    return p + 4;
}

static int save_file(usb_interface *usb)
{
    char path[3 * NAME_LEN];
    device_file(usb->serial, usb->write_name, path, sizeof path);
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    fwrite(usb->write_data, 1, usb->write_len, f);
    fclose(f);
    free(usb->write_data);
    usb->write_data = NULL;
    usb->writing = 0;
    return 1;
}

static int command(usb_interface *usb, const uint8_t *buf, uint32_t len)
{
    char name[NAME_LEN] = "", path[3 * NAME_LEN];
    int offset = buf[0] == CMD_WRITE ? 5 : 1;
    struct stat st;

    if (buf[0] != CMD_DIRECTORY && buf[0] != CMD_TRANSFER_LENGTH && len > (uint32_t)offset) {
        int n = buf[offset] < len - offset - 1 ? buf[offset] : len - offset - 1;
        memcpy(name, buf + offset + 1, n);
        name[n] = 0;
    }
    device_file(usb->serial, name, path, sizeof path);
    int exists = name[0] && strchr(name, '/') == NULL && stat(path, &st) == 0 && S_ISREG(st.st_mode);

    switch (buf[0]) {
    case CMD_READ: {
        if (!exists)
            return answer(usb, ERR_NO_FILE, NULL, 0);
        uint8_t *data = malloc(st.st_size + 1);
        FILE *f = fopen(path, "rb");
        size_t n = f ? fread(data, 1, st.st_size, f) : 0;
        if (f)
            fclose(f);
        return answer(usb, 0, data, n);
    }
    case CMD_WRITE:
        if (!name[0] || strchr(name, '/'))
            return answer(usb, ERR_NO_FILE, NULL, 0);
        strcpy(usb->write_name, name);
        usb->write_size = buf[1] | buf[2] << 8 | buf[3] << 16 | (uint32_t)buf[4] << 24;
        usb->write_len = 0;
        free(usb->write_data);
        usb->write_data = malloc(usb->write_size + 1);
        usb->writing = 1;
        if (usb->write_size == 0)
            save_file(usb);
        return answer(usb, 0, NULL, 0);
    case CMD_FILE_INFO: {
        if (!exists)
            return answer(usb, ERR_NO_FILE, NULL, 0);
        uint8_t *data = malloc(4);
        le32(data, st.st_size);
        return answer(usb, 0, data, 4);
    }
    case CMD_DIRECTORY: {
        char folder[2 * NAME_LEN];
        device_file(usb->serial, "", folder, sizeof folder);
        DIR *dir = opendir(folder);
        struct dirent *entry;
        size_t size = 8, count = 0;
        uint8_t *data = malloc(size);
        while (dir && (entry = readdir(dir))) {
            size_t n = strlen(entry->d_name);
            if (entry->d_name[0] == '.' || n > 255)
                continue;
            data = realloc(data, size + 1 + n);
            data[size] = n;
            memcpy(data + size + 1, entry->d_name, n);
            size += 1 + n;
            count++;
        }
        if (dir)
            closedir(dir);
        le32(le32(data, size - 8), count);
        return answer(usb, 0, data, size);
    }
    case CMD_TRANSFER_LENGTH:
        usb->transfer_length = buf[1] | buf[2] << 8 | buf[3] << 16 | (uint32_t)buf[4] << 24;
        return answer(usb, 0, NULL, 0);
    case CMD_DELETE:
        if (!exists || unlink(path) != 0)
            return answer(usb, ERR_NO_FILE, NULL, 0);
        return answer(usb, 0, NULL, 0);
    default:
        return answer(usb, ERR_UNKNOWN_COMMAND, NULL, 0);
    }
}

int WinUsb_ControlTransfer(usb_interface *usb, WINUSB_SETUP_PACKET setup, const uint8_t *buffer, uint32_t bufferLength, uint32_t *transferred, void *overlapped)
{
    if (!device_present(usb->serial) || setup.RequestType != 0x21 || bufferLength == 0)
        return 0;
    pthread_mutex_lock(&lock);
    command(usb, buffer, bufferLength);
    pthread_mutex_unlock(&lock);
    *transferred = bufferLength;
    return 1;
}

int WinUsb_ReadPipe(usb_interface *usb, uint8_t pipe, uint8_t *buffer, uint32_t bufferLength, uint32_t *transferred, void *overlapped)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    *transferred = 0;
    if (pipe == PIPE_INTERRUPT_IN && usb->status_ready && bufferLength >= 2) {
        memcpy(buffer, usb->status, 2);
        usb->status_ready = 0;
        *transferred = 2;
        ok = 1;
    } else if (pipe == PIPE_BULK_IN && usb->answer_pos < usb->answer_len) {
        size_t n = usb->answer_len - usb->answer_pos;
        if (n > bufferLength)
            n = bufferLength;
        memcpy(buffer, usb->answer + usb->answer_pos, n);
        usb->answer_pos += n;
        *transferred = n;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok && device_present(usb->serial);
}

int WinUsb_WritePipe(usb_interface *usb, uint8_t pipe, const uint8_t *buffer, uint32_t bufferLength, uint32_t *written, void *overlapped)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    *written = 0;
    if (pipe == PIPE_BULK_OUT && usb->writing && device_present(usb->serial)) {
        size_t n = usb->write_size - usb->write_len;
        if (n > bufferLength)
            n = bufferLength;
        memcpy(usb->write_data + usb->write_len, buffer, n);
        usb->write_len += n;
        *written = n;
        ok = usb->write_len < usb->write_size || save_file(usb);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int WinUsb_Free(usb_interface *usb)
{
    if (usb) {
        free(usb->answer);
        free(usb->write_data);
        free(usb);
    }
    return 1;
}

/* ---- user32: removal messages ---- */

#define WM_DEVICECHANGE 0x0219
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DBT_DEVTYP_DEVICEINTERFACE 5
#define MAX_WINDOWS 16

static Window windows[MAX_WINDOWS];
static pthread_t watcher;
static int watching;

/* A device folder that goes away is reported to each registered window, as Mono's Windows Forms
   takes a posted message: an X ClientMessage of the atom _SWF_PostMessageAtom whose data are
   hwnd, msg, wParam and lParam. lParam points to a DEV_BROADCAST_DEVICEINTERFACE, which is
   kept, as the window reads it later. */
static void *watch_devices(void *unused)
{
    Display *display = XOpenDisplay(NULL);
    device_list before, now;
    scan_devices(&before);

    for (;;) {
        usleep(200000);
        scan_devices(&now);
        for (int i = 0; i < before.count; i++) {
            int present = 0;
            for (int j = 0; j < now.count; j++)
                present |= strcmp(before.names[i], now.names[j]) == 0;
            if (present || !display)
                continue;

            /* Each datum of the ClientMessage crosses the X server as 32 bits, so the
               DEV_BROADCAST_DEVICEINTERFACE lies below 2 GB. */
            uint8_t *broadcast = mmap(NULL, 28 + 2 * NAME_LEN, PROT_READ | PROT_WRITE,
                                      MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
            if (broadcast == MAP_FAILED)
                continue;
            device_path(before.names[i], (char *)broadcast + 28, 2 * NAME_LEN);
            *(uint32_t *)broadcast = 28 + strlen((char *)broadcast + 28) + 1;
            *(uint32_t *)(broadcast + 4) = DBT_DEVTYP_DEVICEINTERFACE;
            memcpy(broadcast + 12, &M1_GUID, sizeof(GUID));

            for (int w = 0; w < MAX_WINDOWS; w++) {
                if (!windows[w])
                    continue;
                XEvent event;
                memset(&event, 0, sizeof event);
                event.xclient.type = ClientMessage;
                event.xclient.window = windows[w];
                event.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
                event.xclient.format = 32;
                event.xclient.data.l[0] = windows[w];
                event.xclient.data.l[1] = WM_DEVICECHANGE;
                event.xclient.data.l[2] = DBT_DEVICEREMOVECOMPLETE;
                event.xclient.data.l[3] = (long)broadcast;
                XSendEvent(display, windows[w], False, NoEventMask, &event);
            }
            XFlush(display);
        }
        before = now;
    }
    return NULL;
}

void *RegisterDeviceNotification(void *recipient, void *filter, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    int w = 0;
    while (w < MAX_WINDOWS && windows[w])
        w++;
    if (w < MAX_WINDOWS)
        windows[w] = (Window)recipient;
    if (!watching)
        watching = pthread_create(&watcher, NULL, watch_devices, NULL) == 0;
    pthread_mutex_unlock(&lock);
    return w < MAX_WINDOWS ? &windows[w] : NULL;
}

int UnregisterDeviceNotification(Window *registration)
{
    *registration = 0;
    return 1;
}
