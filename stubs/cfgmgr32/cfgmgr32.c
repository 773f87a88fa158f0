/*
 * Stand-in for Windows' device manager on Linux: the cfgmgr32.dll calls that Portside's Native class
 * makes, and the two kernel32.dll calls (CreateFileW, DeviceIoControl) it uses to ask a USB hub for a
 * port's speed. It is not Windows. It holds a device tree in memory that a test builds through the
 * stub_ exports below, and answers every call from that tree with Windows' return codes and buffer
 * rules (size calls, CR_BUFFER_SMALL, double-null-ended multi-strings, UTF-16 text).
 *
 * Built with gcc by the test project into its output folder, once as libcfgmgr32.dll.so and linked as
 * libkernel32.dll.so, the names .NET looks for on Linux for [DllImport("cfgmgr32.dll")] and
 * [DllImport("kernel32.dll")]; both names open this one library, so they share one tree.
 */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } DEVPROPKEY;
typedef uint32_t (*NotifyCallback)(void *notify, void *context, int32_t action, void *data, uint32_t size);

/* CM_NOTIFY_FILTER: four DWORDs and a union whose largest member is a 200-character instance id. */
typedef struct { uint32_t size, flags, type, reserved; GUID class_guid; WCHAR rest[192]; } NotifyFilter;

enum {
    CR_SUCCESS = 0x0, CR_INVALID_POINTER = 0x3, CR_INVALID_FLAG = 0x4, CR_INVALID_DEVNODE = 0x5,
    CR_NO_SUCH_DEVNODE = 0xD, CR_FAILURE = 0x13, CR_REMOVE_VETOED = 0x17, CR_BUFFER_SMALL = 0x1A,
    CR_INVALID_DATA = 0x1F, CR_NO_SUCH_VALUE = 0x25,
};
enum { FILTER_ENUMERATOR = 0x1, FILTER_PRESENT = 0x100, LOCATE_PHANTOM = 0x1, INTERFACES_ALL = 0x1 };
enum { ACTION_ARRIVAL = 0, ACTION_REMOVAL = 1 };
enum { MAX_ID = 200, MAX_LINK = 260, MAX_NODES = 256, MAX_PROPS = 2048, MAX_IFACES = 512, MAX_PORTS = 256, MAX_REGS = 32 };

#define IOCTL_CONNECTION_INFO_EX 0x220448u
#define IOCTL_CONNECTION_INFO_EX_V2 0x22045Cu

typedef struct { WCHAR id[MAX_ID + 1]; uint32_t parent; int present; int veto; WCHAR veto_name[MAX_LINK]; } Node;
typedef struct { uint32_t node; DEVPROPKEY key; uint32_t type, size; uint8_t *data; } Prop;
typedef struct { uint32_t node; GUID class_guid; WCHAR link[MAX_LINK]; } Iface;
typedef struct { uint32_t hub, port, usb3_flags; int speed; } Port;
typedef struct { int used; GUID class_guid; void *context; NotifyCallback callback; } Reg;
typedef struct { NotifyCallback callback; void *notify, *context; int32_t action; GUID class_guid; WCHAR link[MAX_LINK]; } Event;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Node nodes[MAX_NODES];
static Prop props[MAX_PROPS];
static Iface ifaces[MAX_IFACES];
static Port ports[MAX_PORTS];
static Reg regs[MAX_REGS];
static uint32_t node_count, prop_count, iface_count, port_count;
/* Open handles from CreateFileW: a real descriptor on /dev/null, so .NET can close it, and the node it opened. */
static uint32_t handle_node[4096];

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static WCHAR fold(WCHAR c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }

/* Windows compares device ids and interface paths without regard to case. */
static int wsame(const WCHAR *a, const WCHAR *b)
{
    for (; *a && fold(*a) == fold(*b); a++, b++) {}
    return fold(*a) == fold(*b);
}

static void wcopy(WCHAR *dest, const WCHAR *src, size_t max)
{
    size_t n = wlen(src);
    if (n >= max) n = max - 1;
    memcpy(dest, src, n * sizeof(WCHAR));
    dest[n] = 0;
}

static Node *node_at(uint32_t dn) { return dn >= 1 && dn <= node_count ? &nodes[dn - 1] : NULL; }

/* Enumerator filter: "USB" takes USB\..., not USBSTOR\.... */
static int under_enumerator(const WCHAR *id, const WCHAR *enumerator)
{
    size_t n = wlen(enumerator);
    for (size_t i = 0; i < n; i++)
        if (fold(id[i]) != fold(enumerator[i])) return 0;
    return id[n] == '\\';
}

static int id_listed(const Node *n, const WCHAR *filter, uint32_t flags)
{
    if ((flags & FILTER_PRESENT) && !n->present) return 0;
    return !(flags & FILTER_ENUMERATOR) || !filter || under_enumerator(n->id, filter);
}

/* Writes the matching ids as a multi-string into buf (when given) and returns the characters it needs. */
static uint32_t id_list(const WCHAR *filter, uint32_t flags, WCHAR *buf, uint32_t len)
{
    uint32_t at = 0;
    for (uint32_t i = 0; i < node_count; i++) {
        if (!id_listed(&nodes[i], filter, flags)) continue;
        uint32_t n = (uint32_t)wlen(nodes[i].id) + 1;
        if (buf && at + n < len) memcpy(buf + at, nodes[i].id, n * sizeof(WCHAR));
        at += n;
    }
    if (buf && at < len) buf[at] = 0;
    return at + 1;
}

EXPORT uint32_t CM_Get_Device_ID_List_SizeW(uint32_t *len, const WCHAR *filter, uint32_t flags)
{
    if (!len) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    *len = id_list(filter, flags, NULL, 0);
    pthread_mutex_unlock(&lock);
    return CR_SUCCESS;
}

EXPORT uint32_t CM_Get_Device_ID_ListW(const WCHAR *filter, WCHAR *buf, uint32_t len, uint32_t flags)
{
    if (!buf || !len) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    uint32_t need = id_list(filter, flags, NULL, 0);
    if (need <= len) id_list(filter, flags, buf, len);
    pthread_mutex_unlock(&lock);
    return need <= len ? CR_SUCCESS : CR_BUFFER_SMALL;
}

EXPORT uint32_t CM_Locate_DevNodeW(uint32_t *dn, const WCHAR *id, uint32_t flags)
{
    if (!dn) return CR_INVALID_POINTER;
    uint32_t r = CR_NO_SUCH_DEVNODE;
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; id && i < node_count; i++)
        if (wsame(nodes[i].id, id) && (nodes[i].present || (flags & LOCATE_PHANTOM))) {
            *dn = i + 1;
            r = CR_SUCCESS;
            break;
        }
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT uint32_t CM_Get_Parent(uint32_t *parent, uint32_t dn, uint32_t flags)
{
    (void)flags;
    if (!parent) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    Node *n = node_at(dn);
    uint32_t r = !n ? CR_INVALID_DEVNODE : !n->parent ? CR_NO_SUCH_DEVNODE : CR_SUCCESS;
    if (r == CR_SUCCESS) *parent = n->parent;
    pthread_mutex_unlock(&lock);
    return r;
}

/* The first present node after index start with the given parent: the tree holds only what is attached. */
static uint32_t next_child(uint32_t parent, uint32_t start, uint32_t *out)
{
    for (uint32_t i = start; i < node_count; i++)
        if (nodes[i].parent == parent && nodes[i].present) {
            *out = i + 1;
            return CR_SUCCESS;
        }
    return CR_NO_SUCH_DEVNODE;
}

EXPORT uint32_t CM_Get_Child(uint32_t *child, uint32_t dn, uint32_t flags)
{
    (void)flags;
    if (!child) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    uint32_t r = node_at(dn) ? next_child(dn, 0, child) : CR_INVALID_DEVNODE;
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT uint32_t CM_Get_Sibling(uint32_t *sibling, uint32_t dn, uint32_t flags)
{
    (void)flags;
    if (!sibling) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    Node *n = node_at(dn);
    uint32_t r = n ? next_child(n->parent, dn, sibling) : CR_INVALID_DEVNODE;
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT uint32_t CM_Get_Device_IDW(uint32_t dn, WCHAR *buf, uint32_t len, uint32_t flags)
{
    (void)flags;
    if (!buf) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    Node *n = node_at(dn);
    uint32_t r = !n ? CR_INVALID_DEVNODE : wlen(n->id) > len ? CR_BUFFER_SMALL : CR_SUCCESS;
    if (r == CR_SUCCESS) {
        size_t k = wlen(n->id);
        memcpy(buf, n->id, k * sizeof(WCHAR));
        if (k < len) buf[k] = 0;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

static Prop *find_prop(uint32_t dn, const DEVPROPKEY *key)
{
    for (uint32_t i = 0; i < prop_count; i++)
        if (props[i].node == dn && !memcmp(&props[i].key, key, sizeof *key)) return &props[i];
    return NULL;
}

EXPORT uint32_t CM_Get_DevNode_PropertyW(uint32_t dn, const DEVPROPKEY *key, uint32_t *type, uint8_t *buf,
                                         uint32_t *size, uint32_t flags)
{
    if (flags) return CR_INVALID_FLAG;
    if (!key || !type || !size || (!buf && *size)) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    Prop *p = node_at(dn) ? find_prop(dn, key) : NULL;
    uint32_t r = !node_at(dn) ? CR_INVALID_DEVNODE : !p ? CR_NO_SUCH_VALUE : *size < p->size ? CR_BUFFER_SMALL : CR_SUCCESS;
    if (p) {
        *type = p->type;
        if (r == CR_SUCCESS) memcpy(buf, p->data, p->size);
        *size = p->size;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

/* Writes the links of a class's interfaces (of one device, when an id is given) as a multi-string. */
static uint32_t iface_list(const GUID *cls, const WCHAR *id, uint32_t flags, WCHAR *buf, uint32_t len)
{
    uint32_t at = 0;
    for (uint32_t i = 0; i < iface_count; i++) {
        Node *n = node_at(ifaces[i].node);
        if (memcmp(&ifaces[i].class_guid, cls, sizeof *cls) || (!(flags & INTERFACES_ALL) && !n->present)) continue;
        if (id && *id && !wsame(n->id, id)) continue;
        uint32_t k = (uint32_t)wlen(ifaces[i].link) + 1;
        if (buf && at + k < len) memcpy(buf + at, ifaces[i].link, k * sizeof(WCHAR));
        at += k;
    }
    if (buf && at < len) buf[at] = 0;
    return at + 1;
}

EXPORT uint32_t CM_Get_Device_Interface_List_SizeW(uint32_t *len, const GUID *cls, const WCHAR *id, uint32_t flags)
{
    if (!len || !cls) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    *len = iface_list(cls, id, flags, NULL, 0);
    pthread_mutex_unlock(&lock);
    return CR_SUCCESS;
}

EXPORT uint32_t CM_Get_Device_Interface_ListW(const GUID *cls, const WCHAR *id, WCHAR *buf, uint32_t len, uint32_t flags)
{
    if (!cls || !buf || !len) return CR_INVALID_POINTER;
    pthread_mutex_lock(&lock);
    uint32_t need = iface_list(cls, id, flags, NULL, 0);
    if (need <= len) iface_list(cls, id, flags, buf, len);
    pthread_mutex_unlock(&lock);
    return need <= len ? CR_SUCCESS : CR_BUFFER_SMALL;
}

EXPORT uint32_t CM_Register_Notification(const NotifyFilter *filter, void *context, NotifyCallback callback, void **notify)
{
    if (!filter || !callback || !notify) return CR_INVALID_POINTER;
    /* Only the device-interface filter of the right size, as Native sends it. */
    if (filter->size != sizeof(NotifyFilter) || filter->type != 0) return CR_INVALID_DATA;
    uint32_t r = CR_FAILURE;
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; i < MAX_REGS; i++)
        if (!regs[i].used) {
            regs[i] = (Reg){ 1, filter->class_guid, context, callback };
            *notify = (void *)(uintptr_t)(i + 1);
            r = CR_SUCCESS;
            break;
        }
    pthread_mutex_unlock(&lock);
    return r;
}

EXPORT uint32_t CM_Unregister_Notification(void *notify)
{
    uintptr_t i = (uintptr_t)notify;
    pthread_mutex_lock(&lock);
    uint32_t r = i >= 1 && i <= MAX_REGS && regs[i - 1].used ? CR_SUCCESS : CR_INVALID_DATA;
    if (r == CR_SUCCESS) regs[i - 1].used = 0;
    pthread_mutex_unlock(&lock);
    return r;
}

/* Sets a node and everything under it attached or not, and gathers the notices that go with it. */
static uint32_t set_present(uint32_t dn, int present, Event *events, uint32_t count, uint32_t max)
{
    nodes[dn - 1].present = present;
    for (uint32_t i = 0; i < iface_count; i++) {
        if (ifaces[i].node != dn) continue;
        for (uint32_t r = 0; r < MAX_REGS; r++)
            if (regs[r].used && !memcmp(&regs[r].class_guid, &ifaces[i].class_guid, sizeof(GUID)) && count < max) {
                Event *e = &events[count++];
                *e = (Event){ regs[r].callback, (void *)(uintptr_t)(r + 1), regs[r].context,
                              present ? ACTION_ARRIVAL : ACTION_REMOVAL, ifaces[i].class_guid, {0} };
                wcopy(e->link, ifaces[i].link, MAX_LINK);
            }
    }
    for (uint32_t i = 0; i < node_count; i++)
        if (nodes[i].parent == dn) count = set_present(i + 1, present, events, count, max);
    return count;
}

/* Calls each callback with a real CM_NOTIFY_EVENT_DATA: filter type, reserved, class GUID, symbolic link. */
static void fire(Event *events, uint32_t count)
{
    for (uint32_t i = 0; i < count; i++) {
        uint8_t data[24 + MAX_LINK * sizeof(WCHAR)] = {0};
        uint32_t size = 24 + (uint32_t)(wlen(events[i].link) + 1) * sizeof(WCHAR);
        memcpy(data + 8, &events[i].class_guid, sizeof(GUID));
        memcpy(data + 24, events[i].link, size - 24);
        events[i].callback(events[i].notify, events[i].context, events[i].action, data, size);
    }
}

typedef struct { uint32_t count; Event events[64]; } Pending;

/* Windows tells the registered callbacks on a thread of its own, after the eject call has returned. */
static void *notify_later(void *arg)
{
    Pending *p = arg;
    usleep(100 * 1000);
    fire(p->events, p->count);
    free(p);
    return NULL;
}

EXPORT uint32_t CM_Request_Device_EjectW(uint32_t dn, int32_t *veto_type, WCHAR *veto_name, uint32_t name_len, uint32_t flags)
{
    (void)flags;
    pthread_mutex_lock(&lock);
    Node *n = node_at(dn);
    if (!n || !n->present) {
        pthread_mutex_unlock(&lock);
        return n ? CR_NO_SUCH_DEVNODE : CR_INVALID_DEVNODE;
    }
    if (n->veto) {
        if (veto_type) *veto_type = n->veto;
        if (veto_name && name_len) wcopy(veto_name, n->veto_name, name_len);
        pthread_mutex_unlock(&lock);
        return CR_REMOVE_VETOED;
    }
    Pending *p = calloc(1, sizeof *p);
    p->count = set_present(dn, 0, p->events, 0, 64);
    pthread_mutex_unlock(&lock);
    if (veto_type) *veto_type = 0;
    pthread_t t;
    if (pthread_create(&t, NULL, notify_later, p) == 0) pthread_detach(t);
    else { fire(p->events, p->count); free(p); }
    return CR_SUCCESS;
}

/* kernel32: opens a present device interface by its symbolic link; anything else is not found. */
EXPORT intptr_t CreateFileW(const WCHAR *path, uint32_t access, uint32_t share, void *security, uint32_t creation,
                            uint32_t flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template_file;
    uint32_t dn = 0;
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; path && i < iface_count; i++)
        if (wsame(ifaces[i].link, path) && node_at(ifaces[i].node)->present) dn = ifaces[i].node;
    int fd = dn ? open("/dev/null", O_RDONLY) : -1;
    if (fd >= 0 && fd < 4096) handle_node[fd] = dn;
    else if (fd >= 0) { close(fd); fd = -1; }
    pthread_mutex_unlock(&lock);
    return fd;
}

static Port *find_port(uint32_t hub, uint32_t port)
{
    for (uint32_t i = 0; i < port_count; i++)
        if (ports[i].hub == hub && ports[i].port == port) return &ports[i];
    return NULL;
}

/* kernel32: the hub driver's two connection queries, answered from what the test set for the port. */
EXPORT int32_t DeviceIoControl(intptr_t handle, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                               uint32_t *returned, void *overlapped)
{
    (void)overlapped;
    int32_t ok = 0;
    pthread_mutex_lock(&lock);
    uint32_t hub = handle >= 0 && handle < 4096 ? handle_node[handle] : 0;
    uint32_t index = 0;
    if (in && in_size >= 4) memcpy(&index, in, 4);
    Port *p = hub ? find_port(hub, index) : NULL;
    if (p && code == IOCTL_CONNECTION_INFO_EX_V2 && in_size >= 16 && out && out_size >= 16) {
        memcpy((uint8_t *)out + 12, &p->usb3_flags, 4);
        if (returned) *returned = 16;
        ok = 1;
    } else if (p && p->speed >= 0 && code == IOCTL_CONNECTION_INFO_EX && out && out_size >= 35) {
        /* USB_NODE_CONNECTION_INFORMATION_EX, packed: the index, the 18-byte descriptor, the configuration, the speed. */
        memset(out, 0, 35);
        memcpy(out, &index, 4);
        ((uint8_t *)out)[23] = (uint8_t)p->speed;
        if (returned) *returned = 35;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- What a test uses to build the tree ---- */

EXPORT void stub_reset(void)
{
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; i < prop_count; i++) free(props[i].data);
    node_count = prop_count = iface_count = port_count = 0;
    memset(regs, 0, sizeof regs);
    memset(handle_node, 0, sizeof handle_node);
    pthread_mutex_unlock(&lock);
}

/* Adds a node under a parent (0 for none) and returns its devnode; it announces nothing. */
EXPORT uint32_t stub_node(const WCHAR *id, uint32_t parent, int32_t present)
{
    pthread_mutex_lock(&lock);
    uint32_t dn = 0;
    if (node_count < MAX_NODES) {
        Node *n = &nodes[node_count];
        memset(n, 0, sizeof *n);
        wcopy(n->id, id, MAX_ID + 1);
        n->parent = parent;
        n->present = present;
        dn = ++node_count;
    }
    pthread_mutex_unlock(&lock);
    return dn;
}

EXPORT void stub_prop(uint32_t dn, const DEVPROPKEY *key, uint32_t type, const void *data, uint32_t size)
{
    pthread_mutex_lock(&lock);
    Prop *p = find_prop(dn, key);
    if (!p && prop_count < MAX_PROPS) {
        p = &props[prop_count++];
        p->node = dn;
        p->key = *key;
        p->data = NULL;
    }
    if (p) {
        free(p->data);
        p->data = malloc(size ? size : 1);
        memcpy(p->data, data, size);
        p->type = type;
        p->size = size;
    }
    pthread_mutex_unlock(&lock);
}

EXPORT void stub_interface(uint32_t dn, const GUID *cls, const WCHAR *link)
{
    pthread_mutex_lock(&lock);
    if (iface_count < MAX_IFACES) {
        ifaces[iface_count].node = dn;
        ifaces[iface_count].class_guid = *cls;
        wcopy(ifaces[iface_count++].link, link, MAX_LINK);
    }
    pthread_mutex_unlock(&lock);
}

/* What a hub answers for one of its ports: the USB 3 flags, and the older query's speed (-1: it fails). */
EXPORT void stub_port(uint32_t hub, uint32_t port, uint32_t usb3_flags, int32_t speed)
{
    pthread_mutex_lock(&lock);
    Port *p = find_port(hub, port);
    if (!p && port_count < MAX_PORTS) p = &ports[port_count++];
    if (p) *p = (Port){ hub, port, usb3_flags, speed };
    pthread_mutex_unlock(&lock);
}

/* Makes Windows refuse to eject the node, with a PNP_VETO_TYPE and the name it gives. */
EXPORT void stub_veto(uint32_t dn, int32_t type, const WCHAR *name)
{
    pthread_mutex_lock(&lock);
    Node *n = node_at(dn);
    if (n) {
        n->veto = type;
        wcopy(n->veto_name, name, MAX_LINK);
    }
    pthread_mutex_unlock(&lock);
}

/* Plugs a node in or pulls it out, with everything under it, and tells the registered callbacks. */
EXPORT void stub_plug(uint32_t dn, int32_t present)
{
    Event events[64];
    pthread_mutex_lock(&lock);
    uint32_t count = node_at(dn) ? set_present(dn, present, events, 0, 64) : 0;
    pthread_mutex_unlock(&lock);
    fire(events, count);
}
