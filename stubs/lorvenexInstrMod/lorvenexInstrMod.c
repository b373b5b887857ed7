/* Stand-in for the firmware and language transfer module lorvenexInstrMod.dll (built as
 * liblorvenexInstrMod.so). No instrument is here: each call checks its arguments as
 * TalleToHandler documents them and records the error code lorvenexECode returns, numbered
 * as SolvoTor's ErrorCode. */
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

enum { NoError, NoValidPortNumber, NoInstrumentConnected, FileError, SetBaudRateFailed,
	FileTransferError, InvalidParameter, Other };

static unsigned char lastError = NoError;

static int is_dir(const char *path)
{
	struct stat st;
	return path && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static int is_file_in(const char *dir, const char *name)
{
	char path[4096];
	struct stat st;
	snprintf(path, sizeof path, "%s/%s", dir, name ? name : "");
	return name && stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

static int finish(unsigned char code)
{
	lastError = code;
	return code == NoError;
}

static int check(int port, int filesOk, unsigned char date)
{
	if (port < 1)
		return finish(NoValidPortNumber);
	if (!filesOk)
		return finish(FileError);
	if (date > 2)
		return finish(InvalidParameter);
	return finish(NoError);
}

int lorvenexEFWUpdate(int aPort, const char *aFw, const char *aLng, short aDef, int aGUI)
{
	return check(aPort, is_dir(aFw) && is_dir(aLng), 0);
}

int lorvenexFWUpdate(int aPort, const char *aDir, int aGUI)
{
	return check(aPort, is_dir(aDir), 0);
}

int lorvenexNLngUpdate(int aPort, const char *aDir, short aLng, short aDef, unsigned char aDate)
{
	return check(aPort, is_dir(aDir), aDate);
}

int lorvenexSLngUpdate(int aPort, const char *aDir, const char *aLng, unsigned char aDate)
{
	return check(aPort, is_dir(aDir) && is_file_in(aDir, aLng), aDate);
}

unsigned char lorvenexECode(void)
{
	return lastError;
}
