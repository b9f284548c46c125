/* TEMPORARY PLACEHOLDER (native area) - replace with the real stand-in. */
int GetSystemMetrics(int index) { return 0; }
