/* Stand-in for the installed app (轻语AI.exe), a host program that is not rebuilt here: it only
 * stays running until it is closed or killed, so the installer can find, stop and relaunch it. */
#include <unistd.h>

int main(void) {
    for(;;) pause();
}
