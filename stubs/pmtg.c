/* Stand-in for pmtg.dll, the Gertec MT720 terminal server DLL (the terminals are devices).
   mt_startserver listens on 127.0.0.1 at the port in the setting PMTG_PORT (6550 when unset);
   each TCP connection is a terminal with the next free ID from 1. The bytes it sends are its
   keys for mt_getkey; what mt_dispstr writes on the display goes back to it as a line of text,
   so a terminal can be tried with `nc 127.0.0.1 6550`. A call on an ID with no terminal
   returns -1. */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define TERMINALS 255

static int terminals[TERMINALS];
static int listener = -1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

const char *mt_version(void)
{
	return "MT720 stand-in 1.0";
}

static void *accept_terminals(void *unused)
{
	for (;;) {
		int fd = accept(listener, NULL, NULL), id;
		if (fd < 0)
			continue;
		pthread_mutex_lock(&lock);
		for (id = 1; id < TERMINALS && terminals[id] >= 0; id++)
			;
		if (id < TERMINALS)
			terminals[id] = fd;
		else
			close(fd);
		pthread_mutex_unlock(&lock);
	}
	return unused;
}

int mt_startserver(void)
{
	const char *port = getenv("PMTG_PORT");
	struct sockaddr_in addr;
	pthread_t thread;
	int one = 1, id;
	if (listener >= 0)
		return 0;
	for (id = 0; id < TERMINALS; id++)
		terminals[id] = -1;
	listener = socket(AF_INET, SOCK_STREAM, 0);
	setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &one, sizeof(one));
	memset(&addr, 0, sizeof(addr));
	addr.sin_family = AF_INET;
	addr.sin_port = htons(port != NULL ? atoi(port) : 6550);
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	if (bind(listener, (struct sockaddr *)&addr, sizeof(addr)) < 0 || listen(listener, 16) < 0) {
		close(listener);
		listener = -1;
		return -1;
	}
	pthread_create(&thread, NULL, accept_terminals, NULL);
	pthread_detach(thread);
	return 0;
}

/* The terminal's socket, or -1; a terminal found gone is dropped and its ID freed. */
static int terminal(int id)
{
	char c;
	int fd;
	if (id < 0 || id >= TERMINALS)
		return -1;
	pthread_mutex_lock(&lock);
	fd = terminals[id];
	if (fd >= 0) {
		ssize_t n = recv(fd, &c, 1, MSG_PEEK | MSG_DONTWAIT);
		if (n == 0 || (n < 0 && errno != EAGAIN && errno != EWOULDBLOCK)) {
			close(fd);
			terminals[id] = fd = -1;
		}
	}
	pthread_mutex_unlock(&lock);
	return fd;
}

int mt_connected(int id)
{
	return terminal(id) >= 0 ? 1 : 0;
}

int mt_getkey(int id, char *buffer)
{
	int fd = terminal(id);
	if (fd < 0)
		return -1;
	if (recv(fd, buffer, 1, MSG_DONTWAIT) != 1)
		return 0;
	buffer[1] = '\0';
	return 1;
}

int mt_dispclrln(int id, int line)
{
	return terminal(id) >= 0 && line > 0 ? 0 : -1;
}

int mt_gotoxy(int id, int line, int column)
{
	return terminal(id) >= 0 && line > 0 && column > 0 ? 0 : -1;
}

int mt_dispstr(int id, const char *text)
{
	int fd = terminal(id);
	if (fd < 0 || send(fd, text, strlen(text), MSG_NOSIGNAL) < 0 || send(fd, "\r\n", 2, MSG_NOSIGNAL) < 0)
		return -1;
	return 0;
}
