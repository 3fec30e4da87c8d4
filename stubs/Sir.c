/*
 * Stand-in for the reading application (SIR): a program named Sir that does nothing and runs
 * until it is closed.
 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
