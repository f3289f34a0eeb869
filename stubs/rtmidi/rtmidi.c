/*
 * Stand-in for librtmidi (rtmidi 4's C API, rtmidi_c.h) as N.O.D.E's MidiCommunication uses it
 * through RtMidiNative.cs. These machines have no MIDI system (no ALSA sequencer, no loopMIDI), so
 * instead of real MIDI ports this library offers the two ports the program looks for and relays
 * them over loopback UDP to the Cubase stand-in (stubs/Cubase), one MIDI message per datagram:
 *
 *   input port  "NODEMIDI-Out"  (Cubase -> program)  receives on 127.0.0.1:$NODEMIDI_OUT_UDP_PORT (7420)
 *   output port "NODEMIDI-In"   (program -> Cubase)  sends to   127.0.0.1:$NODEMIDI_IN_UDP_PORT  (7421)
 *
 * Only the functions RtMidiNative.cs declares are here, with rtmidi 4's signatures. The ports are
 * always there, as a loopback MIDI driver's ports are, whether or not the stand-in Cubase runs.
 * Build: gcc -shared -fPIC -O2 -o librtmidi.so rtmidi.c -lpthread
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef void (*RtMidiCCallback)(double timeStamp, const unsigned char *message, size_t messageSize, void *userData);

/* rtmidi 4's handle: callers only hold the pointer; ok/msg tell of the last error. */
struct RtMidiWrapper {
    void *ptr;
    void *data;
    bool ok;
    const char *msg;
};
typedef struct RtMidiWrapper *RtMidiPtr;
typedef struct RtMidiWrapper *RtMidiInPtr;
typedef struct RtMidiWrapper *RtMidiOutPtr;

struct port {
    bool is_input;
    int sock;                 /* -1 until a port is opened */
    struct sockaddr_in peer;  /* output: where messages go */
    pthread_t thread;         /* input: the receiving thread */
    bool thread_started;
    volatile bool stop;
    pthread_mutex_t lock;     /* guards callback, user data and the ignore flags */
    RtMidiCCallback callback;
    void *user_data;
    bool ignore_sysex, ignore_timing, ignore_sense;
    double last_time;         /* for the delta time stamps rtmidi gives */
};

static const char *const input_port_name = "NODEMIDI-Out";
static const char *const output_port_name = "NODEMIDI-In";

static int udp_port(const char *env_name, int fallback)
{
    const char *value = getenv(env_name);
    if (value != NULL && *value != '\0') {
        int port = atoi(value);
        if (port > 0 && port < 65536)
            return port;
    }
    return fallback;
}

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (double)ts.tv_sec + (double)ts.tv_nsec / 1e9;
}

static void set_error(RtMidiPtr device, const char *message)
{
    device->ok = false;
    device->msg = message;
    fprintf(stderr, "rtmidi stand-in: %s\n", message);
}

static RtMidiPtr create_device(bool is_input)
{
    RtMidiPtr device = calloc(1, sizeof(struct RtMidiWrapper));
    struct port *p = calloc(1, sizeof(struct port));
    if (device == NULL || p == NULL) {
        free(device);
        free(p);
        return NULL;
    }
    p->is_input = is_input;
    p->sock = -1;
    /* rtmidi drops SysEx, timing and active sensing until told otherwise. */
    p->ignore_sysex = p->ignore_timing = p->ignore_sense = true;
    pthread_mutex_init(&p->lock, NULL);
    device->ptr = p;
    device->ok = true;
    return device;
}

/* rtmidi's filter: 0xF0 SysEx; 0xF1 MIDI time code and 0xF8 clock are timing; 0xFE active sensing. */
static bool ignored(const struct port *p, unsigned char status)
{
    if (status == 0xF0)
        return p->ignore_sysex;
    if (status == 0xF1 || status == 0xF8)
        return p->ignore_timing;
    if (status == 0xFE)
        return p->ignore_sense;
    return false;
}

static void *receive_loop(void *arg)
{
    struct port *p = arg;
    unsigned char buffer[65536]; /* one datagram; its own per thread */
    struct pollfd pfd = { .fd = p->sock, .events = POLLIN };

    while (!p->stop) {
        if (poll(&pfd, 1, 100) <= 0)
            continue;
        ssize_t n = recv(p->sock, buffer, sizeof buffer, 0);
        if (n <= 0)
            continue;

        pthread_mutex_lock(&p->lock);
        RtMidiCCallback callback = p->callback;
        void *user_data = p->user_data;
        bool drop = ignored(p, buffer[0]);
        pthread_mutex_unlock(&p->lock);

        double now = now_seconds();
        double delta = p->last_time == 0 ? 0.0 : now - p->last_time;
        p->last_time = now;
        /* Without a callback, rtmidi queues for rtmidi_in_get_message, which the program never
           calls; the message is dropped here. */
        if (!drop && callback != NULL)
            callback(delta, buffer, (size_t)n, user_data);
    }
    return NULL;
}

RtMidiInPtr rtmidi_in_create_default(void)
{
    return create_device(true);
}

RtMidiOutPtr rtmidi_out_create_default(void)
{
    return create_device(false);
}

unsigned int rtmidi_get_port_count(RtMidiPtr device)
{
    return device != NULL ? 1 : 0;
}

const char *rtmidi_get_port_name(RtMidiPtr device, unsigned int portNumber)
{
    if (device == NULL || portNumber != 0)
        return NULL;
    return ((struct port *)device->ptr)->is_input ? input_port_name : output_port_name;
}

void rtmidi_open_port(RtMidiPtr device, unsigned int portNumber, const char *portName)
{
    (void)portName; /* rtmidi uses it as this client's own port name only */
    if (device == NULL)
        return;
    struct port *p = device->ptr;
    if (p->sock != -1) {
        set_error(device, "a port is already open on this device");
        return;
    }
    if (portNumber != 0) {
        set_error(device, "invalid port number");
        return;
    }

    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (sock < 0) {
        set_error(device, "cannot create a UDP socket");
        return;
    }
    struct sockaddr_in address = { .sin_family = AF_INET };
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);

    if (p->is_input) {
        address.sin_port = htons((unsigned short)udp_port("NODEMIDI_OUT_UDP_PORT", 7420));
        if (bind(sock, (struct sockaddr *)&address, sizeof address) != 0) {
            close(sock);
            set_error(device, "cannot bind the NODEMIDI-Out UDP port (is another program using it?)");
            return;
        }
        p->sock = sock;
        p->stop = false;
        if (pthread_create(&p->thread, NULL, receive_loop, p) != 0) {
            close(sock);
            p->sock = -1;
            set_error(device, "cannot start the receiving thread");
            return;
        }
        p->thread_started = true;
    } else {
        address.sin_port = htons((unsigned short)udp_port("NODEMIDI_IN_UDP_PORT", 7421));
        p->peer = address;
        p->sock = sock;
    }
    device->ok = true;
}

/* A virtual port is the one loopback port of its direction here; the name is the program's own. */
void rtmidi_open_virtual_port(RtMidiPtr device, const char *portName)
{
    rtmidi_open_port(device, 0, portName);
}

void rtmidi_in_set_callback(RtMidiInPtr device, RtMidiCCallback callback, void *userData)
{
    if (device == NULL)
        return;
    struct port *p = device->ptr;
    pthread_mutex_lock(&p->lock);
    p->callback = callback;
    p->user_data = userData;
    pthread_mutex_unlock(&p->lock);
}

void rtmidi_in_ignore_types(RtMidiInPtr device, bool midiSysex, bool midiTime, bool midiSense)
{
    if (device == NULL)
        return;
    struct port *p = device->ptr;
    pthread_mutex_lock(&p->lock);
    p->ignore_sysex = midiSysex;
    p->ignore_timing = midiTime;
    p->ignore_sense = midiSense;
    pthread_mutex_unlock(&p->lock);
}

/* rtmidi 4 takes the length as int; RtMidiNative passes a nuint, which fills the same register. */
int rtmidi_out_send_message(RtMidiOutPtr device, const unsigned char *message, int length)
{
    if (device == NULL || message == NULL || length <= 0)
        return -1;
    struct port *p = device->ptr;
    if (p->sock == -1) {
        set_error(device, "no port is open");
        return -1;
    }
    if (sendto(p->sock, message, (size_t)length, 0, (struct sockaddr *)&p->peer, sizeof p->peer) < 0) {
        set_error(device, "sending to the NODEMIDI-In UDP port failed");
        return -1;
    }
    return 0;
}

static void free_device(RtMidiPtr device)
{
    if (device == NULL)
        return;
    struct port *p = device->ptr;
    if (p->thread_started) {
        p->stop = true;
        pthread_join(p->thread, NULL);
    }
    if (p->sock != -1)
        close(p->sock);
    pthread_mutex_destroy(&p->lock);
    free(p);
    free(device);
}

void rtmidi_in_free(RtMidiInPtr device)
{
    free_device(device);
}

void rtmidi_out_free(RtMidiOutPtr device)
{
    free_device(device);
}
