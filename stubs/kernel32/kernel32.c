/* Stand-in for the one Windows kernel32 call that src/CybeRo.cs makes (AllocConsole).
   A process here already writes to its console, so there is nothing to allocate. */
int AllocConsole(void)
{
    return 1;
}
