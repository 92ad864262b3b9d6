/*
 * Marker exceptions with no members of their own. Each carries only its type, so transfer code
 * tells these failures apart by catching each type.
 */
using System;

namespace Branevan.Exceptions
{
    public class CancelTransferException : Exception { }

    public class LocalDeviceNotFoundException : Exception { }

    public class BadFilenameException : Exception { }

    public class BadFileSizeException : Exception { }

    public class FileAlreadyExistsWithSameLengthException : Exception { }

    public class FileExistsWithDifferentLengthException : Exception { }

    public class FileNotExistsException : Exception { }
}
