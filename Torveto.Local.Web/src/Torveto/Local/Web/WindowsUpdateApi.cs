/*
 * Defines two sealed exceptions: the conflict one requires a message, the download one takes none.
 */
using System;

namespace Torveto.Local.Web;

internal sealed class WindowsUpdateConflictException : Exception
{
    public WindowsUpdateConflictException(string message)
        : base(message)
    {
    }
}

internal sealed class WindowsUpdateDownloadException : Exception
{
    public WindowsUpdateDownloadException()
    {
    }
}
