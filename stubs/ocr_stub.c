/*
 * Stand-in for the OCR helper that reads the number printed on the card's face
 * (matsumura-shiharaikikin-ocr/shiharaikikin-ocr.exe). Native, so that the program finds it by
 * process name. It listens on 127.0.0.1:9999 and writes the 14-character number to each
 * connection: OCR_STUB_PIN, or the file OCR_STUB_PIN_FILE names (read at each connection),
 * default 11111111111111.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static void current_pin(char pin[15])
{
	const char *text = getenv("OCR_STUB_PIN");
	char buffer[64] = "";
	const char *path = getenv("OCR_STUB_PIN_FILE");
	FILE *file = path ? fopen(path, "r") : NULL;
	if (file) {
		if (fgets(buffer, sizeof(buffer), file))
			text = buffer;
		fclose(file);
	}
	if (!text || !*text)
		text = "11111111111111";
	memset(pin, '0', 14);
	size_t n = strcspn(text, "\r\n");
	memcpy(pin, text, n < 14 ? n : 14);
	pin[14] = 0;
}

int main(void)
{
	signal(SIGPIPE, SIG_IGN);
	int server = socket(AF_INET, SOCK_STREAM, 0);
	int on = 1;
	setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &on, sizeof(on));
	struct sockaddr_in address;
	memset(&address, 0, sizeof(address));
	address.sin_family = AF_INET;
	address.sin_port = htons(9999);
	address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	if (bind(server, (struct sockaddr *)&address, sizeof(address)) != 0 || listen(server, 8) != 0) {
		perror("ocr stand-in: 127.0.0.1:9999");
		return 1;
	}
	fprintf(stderr, "ocr stand-in: listening on 127.0.0.1:9999\n");
	for (;;) {
		int client = accept(server, NULL, NULL);
		if (client < 0)
			continue;
		char pin[15];
		current_pin(pin);
		if (write(client, pin, 14) == 14)
			fprintf(stderr, "ocr stand-in: sent %s\n", pin);
		close(client);
	}
}
