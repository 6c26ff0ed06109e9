/*
 * Stand-in for the product's DK_NetCLR.dll, the native messaging library behind DK_NetAPI.
 *
 * It carries each request (destination, verb, content) to the stand-in DKService over the framing
 * of Diskeeper.Core.RpcFrame, on the loopback port of the library setting ServicePort, and hands the
 * reply to IxtaNex.CallBackMgr.DKCallback in the AppDomain that sent the request, from a thread of
 * its own. Built as libDK_NetCLR.so, where Mono finds it for DllImport("DK_NetCLR.dll"); the Mono
 * runtime's symbols come from the process that loads it.
 *
 * Request frame: id DK_NET_REQUEST, body = request id (8 bytes), destination and verb (each a 4-byte
 * byte count, then UTF-16), then the content. Reply frame: id = status, body = request id, content.
 */
#include <mono/metadata/appdomain.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/class.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>

#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define DK_NET_REQUEST 6001u        /* Diskeeper.Core.RpcFrame.DkNetRequest */
#define DFAPI_E_COM 0xA101F001u     /* the request could not be sent */
#define MAX_PENDING 1024
#define SLOT_WAIT_SECONDS 5         /* how long a request waits for a reply to free a slot */

typedef uint16_t wchar16;           /* CharSet.Unicode strings are UTF-16 */

typedef struct
{
    uint64_t id;
    MonoDomain *domain;
} Pending;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t slot_freed = PTHREAD_COND_INITIALIZER;
static int service = -1;
static int port = -1;
static uint64_t last_id = 0;
static Pending pending[MAX_PENDING];

typedef struct
{
    const char *name_space;
    const char *name;
    MonoClass *klass;
} ClassQuery;

static void find_in_assembly(void *assembly, void *user_data)
{
    ClassQuery *query = user_data;
    if (query->klass == NULL)
    {
        query->klass = mono_class_from_name(mono_assembly_get_image(assembly), query->name_space, query->name);
    }
}

static MonoClass *find_class(const char *name_space, const char *name)
{
    ClassQuery query = { name_space, name, NULL };
    mono_assembly_foreach(find_in_assembly, &query);
    return query.klass;
}

/* IxtaNex.Properties.Settings.Default.ServicePort, read on a thread of the runtime */
static int read_service_port(void)
{
    MonoClass *settings = find_class("IxtaNex.Properties", "Settings");
    if (settings == NULL)
    {
        return -1;
    }
    MonoProperty *instance_property = mono_class_get_property_from_name(settings, "Default");
    MonoProperty *port_property = mono_class_get_property_from_name(settings, "ServicePort");
    MonoObject *instance = mono_property_get_value(instance_property, NULL, NULL, NULL);
    MonoObject *boxed = instance == NULL ? NULL : mono_property_get_value(port_property, instance, NULL, NULL);
    return boxed == NULL ? -1 : *(int32_t *)mono_object_unbox(boxed);
}

static int transfer(int fd, void *buffer, size_t size, int sending)
{
    uint8_t *bytes = buffer;
    while (size > 0)
    {
        ssize_t done = sending ? send(fd, bytes, size, MSG_NOSIGNAL) : recv(fd, bytes, size, 0);
        if (done <= 0)
        {
            return 0;
        }
        bytes += done;
        size -= (size_t)done;
    }
    return 1;
}

/* The domain that sent request ID, which leaves the table; NULL if unknown */
static MonoDomain *take_pending(uint64_t id)
{
    MonoDomain *domain = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_PENDING; i++)
    {
        if (pending[i].domain != NULL && pending[i].id == id)
        {
            domain = pending[i].domain;
            pending[i].domain = NULL;
            pthread_cond_signal(&slot_freed);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return domain;
}

static void deliver(MonoDomain *domain, uint64_t id, int32_t status, uint8_t *content, int32_t size)
{
    MonoThread *thread = mono_thread_attach(domain);
    mono_domain_set(domain, 0);

    MonoClass *klass = find_class("IxtaNex", "CallBackMgr");
    MonoMethod *callback = klass == NULL ? NULL : mono_class_get_method_from_name(klass, "DKCallback", 5);
    if (callback != NULL)
    {
        MonoObject *target = mono_object_new(domain, klass);
        mono_runtime_object_init(target);
        void *args[5] = { &id, &status, mono_string_new(domain, "text/xml"), &size, &content };
        MonoObject *exception = NULL;
        mono_runtime_invoke(callback, target, args, &exception);
        if (exception != NULL)
        {
            fprintf(stderr, "DK_NetCLR stand-in: DKCallback threw for request %llu\n", (unsigned long long)id);
        }
    }

    mono_thread_detach(thread);
}

/* The reader of one connection: every reply goes to its request's domain */
static void *read_replies(void *argument)
{
    int fd = (int)(intptr_t)argument;
    uint32_t header[2];

    while (transfer(fd, header, sizeof header, 0))
    {
        uint32_t size = header[1];
        uint8_t *body = malloc(size > 8 ? size : 8);
        if (body == NULL || size < 8 || !transfer(fd, body, size, 0))
        {
            free(body);
            break;
        }

        uint64_t id;
        memcpy(&id, body, 8);
        MonoDomain *domain = take_pending(id);
        if (domain != NULL)
        {
            deliver(domain, id, (int32_t)header[0], size > 8 ? body + 8 : NULL, (int32_t)(size - 8));
        }
        free(body);
    }

    pthread_mutex_lock(&lock);
    if (service == fd)
    {
        service = -1;
    }
    pthread_mutex_unlock(&lock);
    close(fd);
    return NULL;
}

/* Called with the lock held */
static int connect_service(void)
{
    if (port < 0)
    {
        port = read_service_port();
    }

    struct sockaddr_in address;
    memset(&address, 0, sizeof address);
    address.sin_family = AF_INET;
    address.sin_port = htons((uint16_t)port);
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);

    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (port < 0 || fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof address) != 0)
    {
        if (fd >= 0)
        {
            close(fd);
        }
        return 0;
    }

    pthread_t reader;
    pthread_create(&reader, NULL, read_replies, (void *)(intptr_t)fd);
    pthread_detach(reader);
    service = fd;
    return 1;
}

static size_t wide_length(const wchar16 *text)
{
    size_t length = 0;
    while (text != NULL && text[length] != 0)
    {
        length++;
    }
    return length;
}

/* Copies ASCII TEXT into a UTF-16 buffer of SIZE characters */
static void copy_wide(wchar16 *buffer, uint32_t size, const char *text)
{
    uint32_t i = 0;
    for (; buffer != NULL && i + 1 < size && text[i] != 0; i++)
    {
        buffer[i] = (wchar16)(unsigned char)text[i];
    }
    if (buffer != NULL && size > 0)
    {
        buffer[i] = 0;
    }
}

static void close_service(void)
{
    pthread_mutex_lock(&lock);
    if (service >= 0)
    {
        shutdown(service, SHUT_RDWR);
    }
    pthread_mutex_unlock(&lock);
}

int DK_NetStartupCLR(void)
{
    return 0;
}

int DK_NetCleanupCLR(void)
{
    close_service();
    return 0;
}

int DK_NetCreateNode(const wchar16 *type)
{
    (void)type;
    return 0;
}

int DK_NetJoinNet(const wchar16 *login, const wchar16 *password, const wchar16 *host, const wchar16 *service_name,
                  wchar16 *net_name, uint32_t net_name_size, wchar16 *process_name, uint32_t process_name_size)
{
    (void)login;
    (void)password;
    (void)host;
    (void)service_name;

    char name[64] = "";
    FILE *comm = fopen("/proc/self/comm", "r");
    if (comm != NULL)
    {
        if (fgets(name, sizeof name, comm) != NULL)
        {
            name[strcspn(name, "\n")] = 0;
        }
        fclose(comm);
    }

    char node[96];
    snprintf(node, sizeof node, "/localnet/%s-%d", name, (int)getpid());
    copy_wide(net_name, net_name_size, node);
    copy_wide(process_name, process_name_size, name);
    return 0;
}

int DK_NetLeaveNet(void)
{
    close_service();
    return 0;
}

int DK_NetDeleteNode(void)
{
    return 0;
}

int DK_NetSendRequest(const wchar16 *destination, const wchar16 *request, const wchar16 *content_type,
                      uint32_t content_length, const uint8_t *content, uint64_t *request_uid)
{
    (void)content_type;   /* always text/xml */

    uint32_t destination_bytes = (uint32_t)wide_length(destination) * 2;
    uint32_t request_bytes = (uint32_t)wide_length(request) * 2;
    uint32_t body_size = 8 + 4 + destination_bytes + 4 + request_bytes + (content != NULL ? content_length : 0);
    uint8_t *frame = malloc(8 + body_size);
    if (frame == NULL)
    {
        return (int)DFAPI_E_COM;
    }

    uint32_t header[2] = { DK_NET_REQUEST, body_size };
    uint8_t *at = frame + 8 + 8;
    memcpy(frame, header, 8);
    memcpy(at, &destination_bytes, 4);
    memcpy(at + 4, destination, destination_bytes);
    at += 4 + destination_bytes;
    memcpy(at, &request_bytes, 4);
    memcpy(at + 4, request, request_bytes);
    at += 4 + request_bytes;
    if (content != NULL)
    {
        memcpy(at, content, content_length);
    }

    int sent = 0;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += SLOT_WAIT_SECONDS;
    pthread_mutex_lock(&lock);
    int slot = -1;
    /* Every slot taken: wait for a reply to free one */
    do
    {
        for (int i = 0; i < MAX_PENDING && slot < 0; i++)
        {
            slot = pending[i].domain == NULL ? i : -1;
        }
    }
    while (slot < 0 && pthread_cond_timedwait(&slot_freed, &lock, &until) == 0);
    if (slot >= 0 && (service >= 0 || connect_service()))
    {
        uint64_t id = ++last_id;
        memcpy(frame + 8, &id, 8);
        pending[slot].id = id;
        pending[slot].domain = mono_domain_get();
        sent = transfer(service, frame, 8 + body_size, 1);
        if (sent)
        {
            *request_uid = id;
        }
        else
        {
            pending[slot].domain = NULL;
        }
    }
    /* The reply waits for this lock: it reaches DKCallback only once the request has its id */
    pthread_mutex_unlock(&lock);

    free(frame);
    return sent ? 0 : (int)DFAPI_E_COM;
}
