/* Stand-in for WinINet's InternetSetOption (wininet is part of Windows and can't be had here).
   It only answers TRUE, so that Program.cs's DllImport of "wininet" can be called under Mono. */
int InternetSetOption(int hInternet, int dwOption, void *lpBuffer, int dwBufferLength)
{
    return 1;
}
