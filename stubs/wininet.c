/* Stand-in for wininet's InternetSetOption on Linux, built as libwininet.dll.so.
   Nothing here reads WinINet's options, so it only reports success. */
int InternetSetOption(void *internet, int option, void *buffer, int length)
{
    return 1;
}
