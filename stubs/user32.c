/*
 * Stand-in for Windows' user32, for running the program under Mono on Linux.
 * Built by src/AssinadorWF.csproj into the program's folder as libuser32.so.
 * Only the functions that WinApi declares. There are no Windows messages or
 * window managers to talk to here: the broadcast reaches no one and the
 * window calls change nothing, so each answers that it did nothing.
 */

/* A registered message number: 0xC000-0xFFFF, the same for the same name */
int RegisterWindowMessage(const char *nome)
{
    unsigned int hash = 5381;
    while (*nome)
        hash = hash * 33 + (unsigned char)*nome++;
    return 0xC000 + hash % 0x4000;
}

int PostMessage(void *janela, int mensagem, void *wparam, void *lparam)
{
    return 0;
}

int ShowWindow(void *janela, int comando)
{
    return 0;
}

int SetForegroundWindow(void *janela)
{
    return 0;
}
