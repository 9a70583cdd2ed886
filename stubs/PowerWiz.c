/* Stand-in for the installed app PowerWiz.exe, built to stubs/bin/PowerWiz.exe: a native program
 * that runs until it is stopped. Packages install it with File=. */
#include <unistd.h>

int main(void)
{
    pause();
    return 0;
}
