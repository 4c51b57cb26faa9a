using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Plugins.CustomTitle
{
    public static partial class JumpListReader
    {
        private const uint STGM_READ = 0u;
        private const int STATFLAG_NONAME = 1;
        private const string DestListStreamName = "DestList";

        /// <summary>
        /// Reads the "DestList" stream out of a Jump List file's bytes. The file is a compound
        /// file (OLE structured storage): its bytes are copied into an HGLOBAL-backed ILockBytes,
        /// opened as an IStorage, and the stream is read whole. A file without a DestList stream
        /// gives an empty array, which ParseDestList reads as no entries. Windows only: ole32 is
        /// not there elsewhere, and the caller's catch takes the failure.
        /// </summary>
        private static byte[] ReadDestListStream(byte[] data)
        {
            ILockBytes lockBytes = null;
            IStorage storage = null;
            IStream stream = null;
            try
            {
                // A null handle makes ole32 allocate the memory, and it is freed with the
                // ILockBytes because fDeleteOnRelease is true.
                lockBytes = CreateILockBytesOnHGlobal(IntPtr.Zero, true);
                lockBytes.WriteAt(0, data, (uint)data.Length, out var written);
                if (written != data.Length)
                    throw new IOException($"Jump List copy incomplete: {written} of {data.Length} bytes");

                storage = StgOpenStorageOnILockBytes(lockBytes, IntPtr.Zero, STGM_READ | STGM_SHARE_EXCLUSIVE, IntPtr.Zero, 0);
                try
                {
                    stream = storage.OpenStream(DestListStreamName, IntPtr.Zero, STGM_READ | STGM_SHARE_EXCLUSIVE, 0);
                }
                catch (COMException e) when (e.HResult == STG_E_FILENOTFOUND)
                {
                    return Array.Empty<byte>();
                }

                stream.Stat(out var stat, STATFLAG_NONAME);
                if (stat.cbSize < 0 || stat.cbSize > MaxFileSize)
                    throw new InvalidDataException($"DestList stream too large: {stat.cbSize} bytes");

                var buffer = new byte[stat.cbSize];
                var pcbRead = Marshal.AllocHGlobal(sizeof(int));
                try
                {
                    var total = 0;
                    while (total < buffer.Length)
                    {
                        var chunk = new byte[buffer.Length - total];
                        stream.Read(chunk, chunk.Length, pcbRead);
                        var read = Marshal.ReadInt32(pcbRead);
                        if (read <= 0)
                            break;
                        Buffer.BlockCopy(chunk, 0, buffer, total, read);
                        total += read;
                    }

                    // A stream that ends early is returned as far as it goes; ParseDestList stops
                    // at the first entry cut short.
                    return total == buffer.Length ? buffer : buffer.AsSpan(0, total).ToArray();
                }
                finally
                {
                    Marshal.FreeHGlobal(pcbRead);
                }
            }
            finally
            {
                // Released innermost first; the storage holds its own reference to the bytes.
                if (stream != null) Marshal.ReleaseComObject(stream);
                if (storage != null) Marshal.ReleaseComObject(storage);
                if (lockBytes != null) Marshal.ReleaseComObject(lockBytes);
            }
        }
    }
}
