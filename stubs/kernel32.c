/*
 * Stand-in for the two kernel32.dll functions that CliService calls (Windows only).
 * Built as libkernel32.dll.so so that the .NET runtime finds it for "kernel32.dll" on Linux.
 * On Linux the process already has its console, so both report success and do nothing.
 */
int AttachConsole(int dwProcessId) { (void)dwProcessId; return 1; }
int FreeConsole(void) { return 1; }
