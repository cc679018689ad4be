/* Stand-in for user32.dll's AnimateWindow, which Mono lacks: frmMain calls it when the window
 * closes. It animates nothing and reports success. */
int AnimateWindow(void *hwnd, int dwTime, int dwFlags)
{
    (void)hwnd; (void)dwTime; (void)dwFlags;
    return 1;
}
