/*
 * Mirrors Windows API constants for named pipes and file access. PIPE_NAME_PREFIX is the
 * local-machine pipe namespace \\.\pipe\. Flag enums combine bitwise, so PIPE_ACCESS_DUPLEX is 3,
 * inbound 1 OR outbound 2. Several PipeMode members share zero (byte type, byte read mode, wait),
 * so a zero value cannot be told apart by name.
 */
using System;

namespace ixtaNex.Ipc.NamedPipeImpl
{
  internal static class Constants
  {
    public const int BUFFER_SIZE = 2048;
    public const string PIPE_NAME_PREFIX = "\\\\.\\pipe\\";
  }

  internal enum FileCreationDisposition : uint
  {
    CREATE_NEW = 1,
    CREATE_ALWAYS = 2,
    OPEN_EXISTING = 3,
    OPEN_ALWAYS = 4,
    TRUNCATE_EXISTING = 5
  }

  [Flags]
  internal enum FileDesiredAccess : uint
  {
    GENERIC_READ = 0x80000000,
    GENERIC_WRITE = 0x40000000,
    GENERIC_EXECUTE = 0x20000000,
    GENERIC_ALL = 0x10000000
  }

  [Flags]
  internal enum FileShareMode : uint
  {
    Zero = 0x00000000,
    FILE_SHARE_DELETE = 0x00000004,
    FILE_SHARE_READ = 0x00000001,
    FILE_SHARE_WRITE = 0x00000002
  }

  internal enum PipeMode : uint
  {
    PIPE_TYPE_BYTE = 0x00000000,
    PIPE_TYPE_MESSAGE = 0x00000004,
    PIPE_READMODE_BYTE = 0x00000000,
    PIPE_READMODE_MESSAGE = 0x00000002,
    PIPE_WAIT = 0x00000000,
    PIPE_NOWAIT = 0x00000001
  }

  [Flags]
  internal enum PipeOpenMode : uint
  {
    PIPE_ACCESS_INBOUND = 0x00000001,
    PIPE_ACCESS_OUTBOUND = 0x00000002,
    PIPE_ACCESS_DUPLEX = 0x00000003,
    FILE_FLAG_OVERLAPPED = 0x40000000
  }

  internal static class SysErrorCodes
  {
    public const int ERROR_ACCESS_DENIED = 5;
  }
}
