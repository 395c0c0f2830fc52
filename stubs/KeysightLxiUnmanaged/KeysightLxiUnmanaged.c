/*
 * Stand-in for the instrument's native module KeysightLxiUnmanaged.dll, built with gcc as
 * libKeysightLxiUnmanaged.so. It serves the one process that loads it: the shared dynamic LAN
 * data, the change channel, the LXI server operations and the host address watch work for real
 * inside that process; the HiSLIP server and the mDNS responder are devices that are not here,
 * so they only keep what they are given and report on standard error what they would do; the
 * responder settles on the preferred names where no resolved ones are given. Address changes are
 * reported from a short-lived thread each, so the runtime never waits for the watch at exit.
 */
#include <ifaddrs.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define SUCCESS 0
#define FAILED 1
#define NOT_INITIALIZED 2
#define MAX_CHANGED_DATA_COUNT 128
#define MAX_LISTENERS 16
#define MAX_NAME 256

#define OPERATION_LCI 2
#define OPERATION_FACTORY_DEFAULTS 3
#define OPERATION_LAN_CONFIG_UPDATE 4

#define MDNS_OK 0
#define MDNS_ALREADY_REGISTERED 2
#define MDNS_INVALID 3

typedef void (*change_listener)(void);
typedef int (*server_operation)(int operationId);
typedef void (*address_change)(void);

static pthread_mutex_t data_lock;
static pthread_once_t lock_once = PTHREAD_ONCE_INIT;

static int initialized;
static int obtained_dhcp_address;
static int obtained_dhcp_v6_address;
static int identify;
static int lci_in_progress;
static int firmware_status;
static int mdns_service_types;

static change_listener listeners[MAX_LISTENERS];
static int listener_count;

/* The latest change: its id and its value as 16-bit units; a count of -1 marks it not available. */
static int changed_id;
static int changed_int;
static int changed_is_int;
static int16_t changed_raw[MAX_CHANGED_DATA_COUNT];
static int changed_count = -1;

static server_operation server;
static char last_error[MAX_CHANGED_DATA_COUNT];

static void create_recursive_lock(pthread_mutex_t *lock)
{
    pthread_mutexattr_t attributes;
    pthread_mutexattr_init(&attributes);
    pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(lock, &attributes);
    pthread_mutexattr_destroy(&attributes);
}

static pthread_mutex_t mdns_lock;

static void create_locks(void)
{
    create_recursive_lock(&data_lock);
    create_recursive_lock(&mdns_lock);
}

static void lock_data(void)
{
    pthread_once(&lock_once, create_locks);
    pthread_mutex_lock(&data_lock);
}

static void unlock_data(void)
{
    pthread_mutex_unlock(&data_lock);
}

static void set_last_error(const char *message)
{
    lock_data();
    snprintf(last_error, sizeof(last_error), "%s", message);
    unlock_data();
}

static int get_value(const int *value, int *out)
{
    lock_data();
    *out = *value;
    unlock_data();
    return SUCCESS;
}

static int set_value(int *value, int newValue)
{
    lock_data();
    *value = newValue;
    unlock_data();
    return SUCCESS;
}

/* Shared dynamic data */

int LxiDynamicDataGetInitialized(int *isInitialized)
{
    get_value(&initialized, isInitialized);
    return *isInitialized ? SUCCESS : NOT_INITIALIZED;
}

int LxiDynamicDataInitialize(int obtainedDhcpAddress, int obtainedDhcpV6Address)
{
    lock_data();
    obtained_dhcp_address = obtainedDhcpAddress;
    obtained_dhcp_v6_address = obtainedDhcpV6Address;
    initialized = 1;
    unlock_data();
    return SUCCESS;
}

int LxiDynamicDataRelease(void)
{
    return SUCCESS;
}

int LxiDynamicDataGetObtainedDhcpAddress(int *value) { return get_value(&obtained_dhcp_address, value); }
int LxiDynamicDataSetObtainedDhcpAddress(int value) { return set_value(&obtained_dhcp_address, value); }
int LxiDynamicDataGetObtainedDhcpV6Address(int *value) { return get_value(&obtained_dhcp_v6_address, value); }
int LxiDynamicDataSetObtainedDhcpV6Address(int value) { return set_value(&obtained_dhcp_v6_address, value); }
int LxiDynamicDataGetIdentify(int *value) { return get_value(&identify, value); }
int LxiDynamicDataSetIdentify(int value) { return set_value(&identify, value); }
int LxiDynamicDataGetLciInProgress(int *value) { return get_value(&lci_in_progress, value); }
int LxiDynamicDataSetLciInProgress(int value) { return set_value(&lci_in_progress, value); }
int LxiDynamicDataGetFirmwareStatus(int *value) { return get_value(&firmware_status, value); }
int LxiDynamicDataSetFirmwareStatus(int value) { return set_value(&firmware_status, value); }
int LxiDynamicDataGetMdnsServiceTypes(int *value) { return get_value(&mdns_service_types, value); }
int LxiDynamicDataSetMdnsServiceTypes(int value) { return set_value(&mdns_service_types, value); }

/* Change channel */

int LxiDynamicDataRegisterChangeListener(change_listener listener)
{
    int result = FAILED;
    lock_data();
    if (listener_count < MAX_LISTENERS)
    {
        listeners[listener_count++] = listener;
        result = SUCCESS;
    }
    unlock_data();
    if (result != SUCCESS)
    {
        set_last_error("too many change listeners");
    }
    return result;
}

int LxiDynamicDataUnregisterChangeListener(void)
{
    int result = FAILED;
    lock_data();
    if (listener_count > 0)
    {
        listeners[--listener_count] = NULL;
        result = SUCCESS;
    }
    unlock_data();
    if (result != SUCCESS)
    {
        set_last_error("no change listener registered");
    }
    return result;
}

/* Stores the change's id and tells every listener. Called with the lock held, so the latest change
   holds still while a listener reads it. */
static void notify_change(int dataId)
{
    int i;
    changed_id = dataId;
    for (i = 0; i < listener_count; i++)
    {
        listeners[i]();
    }
}

int LxiDynamicDataSetChangedDataInt32Value(int dataId, int value)
{
    lock_data();
    changed_int = value;
    changed_is_int = 1;
    changed_raw[0] = (int16_t)(value & 0xFFFF);
    changed_raw[1] = (int16_t)((value >> 16) & 0xFFFF);
    changed_count = 2;
    notify_change(dataId);
    unlock_data();
    return SUCCESS;
}

int LxiDynamicDataSetChangedDataRawValue(int dataId, const int16_t *value, int count)
{
    if (count > MAX_CHANGED_DATA_COUNT || (count > 0 && value == NULL))
    {
        set_last_error("raw value too long or missing");
        return FAILED;
    }
    lock_data();
    changed_is_int = 0;
    changed_count = count < 0 ? -1 : count;
    if (count > 0)
    {
        memcpy(changed_raw, value, (size_t)count * sizeof(int16_t));
    }
    notify_change(dataId);
    unlock_data();
    return SUCCESS;
}

int LxiDynamicDataSetChangedDataStringValue(int dataId, const uint16_t *value, int length)
{
    if (value == NULL || length < 0 || length >= MAX_CHANGED_DATA_COUNT)
    {
        set_last_error("string value missing or too long");
        return FAILED;
    }
    return LxiDynamicDataSetChangedDataRawValue(dataId, (const int16_t *)value, length);
}

int LxiDynamicDataGetChangedDataId(int *dataId)
{
    return get_value(&changed_id, dataId);
}

int LxiDynamicDataGetChangedDataInt32Value(int *value)
{
    int result = FAILED;
    lock_data();
    if (changed_is_int)
    {
        *value = changed_int;
        result = SUCCESS;
    }
    unlock_data();
    if (result != SUCCESS)
    {
        set_last_error("the latest change holds no Int32 value");
    }
    return result;
}

int LxiDynamicDataGetChangedDataRawValue(int16_t *value, int maxCount, int *returnedCount)
{
    int count;
    lock_data();
    count = changed_count;
    if (count < 0)
    {
        set_last_error("the latest change has no value available");
    }
    if (count > maxCount)
    {
        count = maxCount;
    }
    if (count > 0)
    {
        memcpy(value, changed_raw, (size_t)count * sizeof(int16_t));
    }
    *returnedCount = count;
    unlock_data();
    return SUCCESS;
}

int LxiDynamicDataGetChangedDataStringValue(uint16_t *value, int maxLength, int *returnedLength)
{
    int length;
    if (maxLength < 1)
    {
        set_last_error("no room for the string");
        return FAILED;
    }
    lock_data();
    length = changed_count;
    if (length < 0 || changed_is_int)
    {
        unlock_data();
        set_last_error("the latest change holds no string value");
        *returnedLength = 0;
        return FAILED;
    }
    if (length > maxLength - 1)
    {
        length = maxLength - 1;
    }
    memcpy(value, changed_raw, (size_t)length * sizeof(uint16_t));
    value[length] = 0;
    *returnedLength = length;
    unlock_data();
    return SUCCESS;
}

void LxiDynamicDataGetLastError(uint16_t *errorMessage, int maxLength, int *returnedLength)
{
    int i = 0;
    lock_data();
    for (; maxLength > 0 && i < maxLength - 1 && last_error[i] != '\0'; i++)
    {
        errorMessage[i] = (uint16_t)(unsigned char)last_error[i];
    }
    if (maxLength > 0)
    {
        errorMessage[i] = 0;
    }
    *returnedLength = i;
    unlock_data();
}

/* LXI server operations */

int LxiDynamicDataSetServer(server_operation operation, int addServer)
{
    lock_data();
    server = addServer ? operation : NULL;
    unlock_data();
    return SUCCESS;
}

/* The server runs outside the lock: its operation may take long and set data itself. */
static int do_operation(int operationId)
{
    server_operation current;
    lock_data();
    current = server;
    unlock_data();
    if (current == NULL)
    {
        set_last_error("no LXI server is registered");
        return FAILED;
    }
    return current(operationId);
}

int LxiDynamicDataDoLci(void) { return do_operation(OPERATION_LCI); }
int LxiDynamicDataDoFactoryDefaults(void) { return do_operation(OPERATION_FACTORY_DEFAULTS); }
int LxiDynamicDataDoLanConfigUpdate(void) { return do_operation(OPERATION_LAN_CONFIG_UPDATE); }

/* Address watch: a thread compares snapshots of the host's interface addresses once a second. */

static pthread_t watch_thread;
static volatile int watch_running;
static address_change watch_callback;

static size_t address_snapshot(char *buffer, size_t size)
{
    struct ifaddrs *addresses, *entry;
    size_t used = 0;
    if (getifaddrs(&addresses) != 0)
    {
        return 0;
    }
    for (entry = addresses; entry != NULL; entry = entry->ifa_next)
    {
        const void *address = NULL;
        size_t length = 0;
        if (entry->ifa_addr == NULL)
        {
            continue;
        }
        if (entry->ifa_addr->sa_family == AF_INET)
        {
            address = &((struct sockaddr_in *)entry->ifa_addr)->sin_addr;
            length = sizeof(struct in_addr);
        }
        else if (entry->ifa_addr->sa_family == AF_INET6)
        {
            address = &((struct sockaddr_in6 *)entry->ifa_addr)->sin6_addr;
            length = sizeof(struct in6_addr);
        }
        if (address != NULL && used + length + strlen(entry->ifa_name) + 1 <= size)
        {
            memcpy(buffer + used, entry->ifa_name, strlen(entry->ifa_name) + 1);
            used += strlen(entry->ifa_name) + 1;
            memcpy(buffer + used, address, length);
            used += length;
        }
    }
    freeifaddrs(addresses);
    return used;
}

static void *call_watch_callback(void *unused)
{
    (void)unused;
    watch_callback();
    return NULL;
}

static void *watch_addresses(void *unused)
{
    static char before[8192], now[8192];
    size_t beforeSize = address_snapshot(before, sizeof(before));
    (void)unused;
    while (watch_running)
    {
        size_t nowSize;
        pthread_t caller;
        sleep(1);
        nowSize = address_snapshot(now, sizeof(now));
        if (watch_running && (nowSize != beforeSize || memcmp(before, now, nowSize) != 0))
        {
            memcpy(before, now, nowSize);
            beforeSize = nowSize;
            if (pthread_create(&caller, NULL, call_watch_callback, NULL) == 0)
            {
                pthread_join(caller, NULL);
            }
        }
    }
    return NULL;
}

int StartAddressWatch(address_change callback)
{
    watch_callback = callback;
    if (watch_running)
    {
        return SUCCESS;
    }
    watch_running = 1;
    if (pthread_create(&watch_thread, NULL, watch_addresses, NULL) != 0)
    {
        watch_running = 0;
        return FAILED;
    }
    return SUCCESS;
}

int StopAddressWatch(void)
{
    if (!watch_running)
    {
        return SUCCESS;
    }
    watch_running = 0;
    pthread_join(watch_thread, NULL);
    return SUCCESS;
}

/* HiSLIP server: a device, not here. */

int HISlipCloseConnections(void)
{
    fprintf(stderr, "HiSLIP: connections closed\n");
    return SUCCESS;
}

/* mDNS responder: a device, not here. It keeps its settings and reports what it would announce. */

static int announce_http, announce_lxi, announce_scpi_raw, announce_scpi_telnet, announce_vxi11, announce_hislip;
static char preferred_service[MAX_NAME], resolved_service[MAX_NAME];
static char preferred_host[MAX_NAME], resolved_host[MAX_NAME];
static char vendor[MAX_NAME], model[MAX_NAME], serial[MAX_NAME], firmware[MAX_NAME];
static int adapter_index;
static int hislip_port = 4880;
static int scpi_telnet_port = 5024;
static int mdns_running;

void mDnsLockPersistence(void)
{
    pthread_once(&lock_once, create_locks);
    pthread_mutex_lock(&mdns_lock);
}

void mDnsUnlockPersistence(void)
{
    pthread_mutex_unlock(&mdns_lock);
}

static void set_flag(int *flag, int value)
{
    mDnsLockPersistence();
    *flag = value;
    mDnsUnlockPersistence();
}

static int get_flag(const int *flag)
{
    int value;
    mDnsLockPersistence();
    value = *flag;
    mDnsUnlockPersistence();
    return value;
}

static void set_name(char *name, const char *value)
{
    mDnsLockPersistence();
    snprintf(name, MAX_NAME, "%s", value != NULL ? value : "");
    mDnsUnlockPersistence();
}

static void get_name(const char *name, char *buffer, int length)
{
    if (buffer == NULL || length < 1)
    {
        return;
    }
    mDnsLockPersistence();
    snprintf(buffer, (size_t)length, "%s", name);
    mDnsUnlockPersistence();
}

void mDnsSetHttpAnnounce(int announce) { set_flag(&announce_http, announce); }
int mDnsGetHttpAnnounce(void) { return get_flag(&announce_http); }
void mDnsSetLxiAnnounce(int announce) { set_flag(&announce_lxi, announce); }
int mDnsGetLxiAnnounce(void) { return get_flag(&announce_lxi); }
void mDnsSetScpiRawAnnounce(int announce) { set_flag(&announce_scpi_raw, announce); }
int mDnsGetScpiRawAnnounce(void) { return get_flag(&announce_scpi_raw); }
void mDnsSetScpiTelnetAnnounce(int announce) { set_flag(&announce_scpi_telnet, announce); }
int mDnsGetScpiTelnetAnnounce(void) { return get_flag(&announce_scpi_telnet); }
void mDnsSetVxi11Announce(int announce) { set_flag(&announce_vxi11, announce); }
int mDnsGetVxi11Announce(void) { return get_flag(&announce_vxi11); }
void mDnsSetHiSlipAnnounce(int announce) { set_flag(&announce_hislip, announce); }
int mDnsGetHiSlipAnnounce(void) { return get_flag(&announce_hislip); }

void mDnsSetPreferredServiceName(const char *name) { set_name(preferred_service, name); }
void mDnsSetResolvedServiceName(const char *name) { set_name(resolved_service, name); }
void mDnsSetPreferredHostname(const char *name) { set_name(preferred_host, name); }
void mDnsSetResolvedHostname(const char *name) { set_name(resolved_host, name); }
void mDnsSetVenderName(const char *name) { set_name(vendor, name); }
void mDnsSetModelName(const char *name) { set_name(model, name); }
void mDnsSetSerialNumber(const char *name) { set_name(serial, name); }
void mDnsSetFirmwareRevision(const char *name) { set_name(firmware, name); }
void mDnsGetResolvedHostname(char *name, int length) { get_name(resolved_host, name, length); }
void mDnsGetResolvedServiceName(char *name, int length) { get_name(resolved_service, name, length); }
void mDnsSetAdapterIndex(int index) { set_flag(&adapter_index, index); }
void mDnsSetHiSlipPort(int port) { set_flag(&hislip_port, port); }
void mDnsSetScpiTelnetPort(int port) { set_flag(&scpi_telnet_port, port); }

/* A responder that was given no resolved names announces, and reports as resolved, the preferred ones. */
static void settle_resolved_names(void)
{
    mDnsLockPersistence();
    if (resolved_host[0] == '\0')
    {
        snprintf(resolved_host, MAX_NAME, "%s", preferred_host);
    }
    if (resolved_service[0] == '\0')
    {
        snprintf(resolved_service, MAX_NAME, "%s", preferred_service);
    }
    mDnsUnlockPersistence();
}

static void report(const char *what)
{
    mDnsLockPersistence();
    fprintf(stderr, "mDNS responder: %s host '%s.local' service '%s' announcing%s%s%s%s%s%s\n",
            what, resolved_host, resolved_service,
            announce_http ? " http" : "", announce_lxi ? " lxi" : "",
            announce_scpi_raw ? " scpi-raw" : "", announce_vxi11 ? " vxi-11" : "",
            announce_scpi_telnet ? " scpi-telnet" : "", announce_hislip ? " hislip" : "");
    mDnsUnlockPersistence();
}

int mDnsStartup(int adapterIndex, int timeout, int announce)
{
    (void)adapterIndex;
    (void)timeout;
    (void)announce;
    if (get_flag(&mdns_running))
    {
        return MDNS_ALREADY_REGISTERED;
    }
    set_flag(&mdns_running, 1);
    settle_resolved_names();
    report("started,");
    return MDNS_OK;
}

int mDnsShutdown(int flags)
{
    (void)flags;
    if (!get_flag(&mdns_running))
    {
        return MDNS_INVALID;
    }
    set_flag(&mdns_running, 0);
    report("shut down,");
    return MDNS_OK;
}

int mDnsReconfigure(void)
{
    if (!get_flag(&mdns_running))
    {
        return MDNS_INVALID;
    }
    settle_resolved_names();
    report("reconfigured,");
    return MDNS_OK;
}
