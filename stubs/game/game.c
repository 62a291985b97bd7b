/* Stand-in for the game client (Lapis-local.exe), which is not rebuilt here. It prints the
   arguments the launcher gave it and stays running, as a game would, until it is ended. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    printf("game client stand-in; pid=%d", (int)getpid());
    for (int i = 1; i < argc; i++) printf(" %s", argv[i]);
    printf("\n");
    fflush(stdout);
    for (;;) pause();
}
