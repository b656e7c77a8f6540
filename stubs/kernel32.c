/* Stand-in for kernel32.dll, which this OS lacks. SvgRun calls only SetErrorMode and
 * SetUnhandledExceptionFilter, at start, to turn off Windows' crash dialogs and error
 * reporting; there are none here, so each call just stores the value it is given and
 * returns the one stored before. src/SvgRun.csproj builds it as kernel32.dll.so. */

static int errorMode;
static void *exceptionFilter;

int SetErrorMode(int mode)
{
    int previous = errorMode;
    errorMode = mode;
    return previous;
}

void *SetUnhandledExceptionFilter(void *filter)
{
    void *previous = exceptionFilter;
    exceptionFilter = filter;
    return previous;
}
