/*
 * Stand-in program that does nothing and exits 0. It is built as vc_redist.x64.exe (the Microsoft
 * runtime installer) and as garlanix_crashpad_handler.exe (the maker's crash handler), which
 * can't be had here.
 */
int main(void)
{
    return 0;
}
