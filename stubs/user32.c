/* Stand-in for Windows' User32.dll under Mono: the battle room's message boxes call SendMessage
 * to scroll to the bottom, which has no meaning here. It does nothing and returns 0. */
int SendMessage(void *hWnd, int wMsg, int wParam, int lParam)
{
	return 0;
}
