/*
 * Stand-in for the two Windows kernel32 calls that LandaLor.DnpProbe makes. Linux has no
 * kernel32 and no error dialogs to turn off: SetErrorMode keeps and returns the mode as Windows
 * does, and SetDllDirectory accepts the folder (the probe's library sits beside it, where .NET
 * looks first). Built by stubs/dnp/build.sh into an ELF shared object named kernel32.dll.
 */
static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}

int SetDllDirectory(const unsigned short *path)
{
    (void)path;
    return 1;
}
