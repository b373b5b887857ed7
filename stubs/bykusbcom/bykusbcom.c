/* Stand-in for the instruments' USB driver bykusbcom.dll (built as libbykusbcom.so).
 * It holds no answers of its own: every reply comes from a reply file, BYKUSBCOM_FILE if set,
 * else bykusbcom.txt in the working folder. A line is a key, one space and a reply in which
 * \t, \r and \n stand for tab, CR and LF. Key "list" is the device list; any other key is a
 * command's bytes in lowercase hex. A reply "!" + hex is returned as that error code. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_UNIT 0x102u
#define INVALID_COMMAND (1u << 16)

/* Finds the reply for key; returns 1 and the unescaped reply (length in *len) when found. */
static int find_reply(const char *key, char *reply, int size, int *len)
{
	const char *name = getenv("BYKUSBCOM_FILE");
	FILE *file = fopen(name && *name ? name : "bykusbcom.txt", "r");
	static char line[1 << 20];
	size_t keylen = strlen(key);
	int found = 0;

	if (!file)
		return 0;
	while (!found && fgets(line, sizeof line, file)) {
		char *p;
		line[strcspn(line, "\r\n")] = 0;
		if (strncmp(line, key, keylen) != 0 || line[keylen] != ' ')
			continue;
		found = 1;
		*len = 0;
		for (p = line + keylen + 1; *p && *len < size - 1; p++) {
			char c = *p;
			if (c == '\\' && p[1]) {
				p++;
				c = *p == 't' ? '\t' : *p == 'r' ? '\r' : *p == 'n' ? '\n' : *p;
			}
			reply[(*len)++] = c;
		}
		reply[*len] = 0;
	}
	fclose(file);
	return found;
}

/* Answers one command: the reply for its hex key, an error code, or InvalidCommand. */
static unsigned int answer(const char *key, char *res, int max, int *written)
{
	static char reply[1 << 20];
	int len = 0;

	*written = 0;
	if (!find_reply(key, reply, sizeof reply, &len))
		return strcmp(key, "list") == 0 ? NO_UNIT : INVALID_COMMAND;
	if (reply[0] == '!')
		return (unsigned int)strtoul(reply + 1, NULL, 16);
	if (len > max - 1)
		len = max - 1;
	memcpy(res, reply, len);
	res[len] = 0;
	*written = len;
	return 0;
}

static unsigned int command(const unsigned char *cmd, int cmdlen, char *res, int max, int *written)
{
	char key[2 * 256 + 1] = "";
	int i;

	for (i = 0; i < cmdlen && i < 256; i++)
		sprintf(key + 2 * i, "%02x", cmd[i]);
	return answer(key, res, max, written);
}

unsigned int sicUSBListDevices(char *pRes, int dwMaxRes, int *pdwBytesWritten)
{
	return answer("list", pRes, dwMaxRes, pdwBytesWritten);
}

unsigned int sicUSBOpen(int serialNr, int *handle)
{
	static char list[1 << 16];
	char serial[16];
	char *field;
	int len = 0;

	if (answer("list", list, sizeof list, &len) != 0)
		return NO_UNIT;
	sprintf(serial, "%d", serialNr);
	for (field = strtok(list, "\t\r\n"); field; field = strtok(NULL, "\t\r\n")) {
		if (strcmp(field, serial) == 0) {
			*handle = serialNr;
			return 0;
		}
	}
	return NO_UNIT;
}

unsigned int sicUSBClose(int handle)
{
	(void)handle;
	return 0;
}

unsigned int sicUSBFmtCommand(int handle, unsigned char *pCmd, int dwCmdLen, char *pRes, int dwMaxRes, int *pdwBytesWritten)
{
	(void)handle;
	return command(pCmd, dwCmdLen, pRes, dwMaxRes, pdwBytesWritten);
}

unsigned int sicUSBRawCommand(int handle, unsigned char *pCmd, int dwCmdLen, unsigned char *pRes, int dwMaxRes, int *pdwBytesWritten)
{
	(void)handle;
	return command(pCmd, dwCmdLen, (char *)pRes, dwMaxRes, pdwBytesWritten);
}
