/*
 * Reads a Jump List file into memory, gets its DestList stream through ReadDestListStream, and
 * parses that stream as a 32-byte header followed by variable-length entries. Each entry yields
 * one path and one last-access UTC time. The COM interfaces and ole32 imports declare
 * structured-storage access over an in-memory byte buffer. The version number in the header's
 * first four bytes decides the entry layout.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.InteropServices.ComTypes;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// One parsed entry; LastUsedUtc is DateTime.MinValue when the stored FILETIME is out of range.
    /// </summary>
    public record JumpListEntry(string Path, DateTime LastUsedUtc);

    public static partial class JumpListReader
    {
        // Windows FILETIME 最大值超出 DateTime.MaxValue 时引发异常，此处以此阈值截断以作保护
        private static readonly long MaxValidFileTime = DateTime.MaxValue.ToFileTimeUtc();

        // ---- COM 接口声明 ----

        [ComImport, Guid("0000000a-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ILockBytes
        {
            /// <summary>
            /// COM calls these members by vtable position, so they must keep their declared order.
            /// </summary>
            void ReadAt(ulong ullOffset,
                        [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv,
                        uint cb, out uint pcbRead);
            void WriteAt(ulong ullOffset,
                         [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv,
                         uint cb, out uint pcbWritten);
            // 槽位省略：SetSize、FlushBuffers、LockRegion、UnlockRegion、Stat
        }

        [ComImport, Guid("0000000b-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IStorage
        {
            IStream OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2);
            IStream OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, uint grfMode, uint reserved2);
        }

        [DllImport("ole32.dll", PreserveSig = false)]
        private static extern ILockBytes CreateILockBytesOnHGlobal(IntPtr hGlobal, [MarshalAs(UnmanagedType.Bool)] bool fDeleteOnRelease);

        [DllImport("ole32.dll", PreserveSig = false)]
        private static extern IStorage StgOpenStorageOnILockBytes(
            ILockBytes pLkbyt, IntPtr pstgPriority, uint grfMode, IntPtr snbExclude, uint reserved);

        /// <summary>
        /// This is 16 MiB (2^24 bytes); Read rejects larger files before it allocates the
        /// whole-file buffer.
        /// </summary>
        private const int MaxFileSize = 16777216;
        private const int HeaderSize = 32;
        /// <summary>
        /// Byte offset of the 8-byte last-access FILETIME within each entry; it ends at byte 108,
        /// inside both fixed entry sizes.
        /// </summary>
        private const int LastAccessTimeOffset = 100;
        private const uint STGM_SHARE_EXCLUSIVE = 16u;
        private const int LegacyFormatVersion = 1;
        private const int STG_E_FILENOTFOUND = -2147287038;  // 0x80030002
        // ---- 入口 ----

        public static JumpListEntry[] Read(string filePath)
        {
            // FileShare.ReadWrite lets the file open while another process still has it open for
            // writing.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.Length > MaxFileSize)
                throw new InvalidDataException($"Jump List 文件过大：{fs.Length} 字节");
            var data = new byte[fs.Length];
            fs.ReadExactly(data);
            return ParseDestList(ReadDestListStream(data));
        }

        // ---- DestList 流解析 ----

        public static JumpListEntry[] ParseDestList(ReadOnlySpan<byte> destList)
        {
            if (destList.Length < HeaderSize)
                return Array.Empty<JumpListEntry>();

            // Only a version value of 1 selects the legacy layout; any other value uses the newer,
            // larger layout.
            bool isWin10 = BinaryPrimitives.ReadInt32LittleEndian(destList) != LegacyFormatVersion;
            int entryBase = isWin10 ? 128 : 112;
            int trailerSize = isWin10 ? 4 : 0;

            var results = new List<JumpListEntry>();
            int pos = HeaderSize;

            // Continues only while the fixed part and the 2-byte path character count can still be
            // read.
            while (destList.Length - pos >= entryBase + 2)
            {
                var entry = destList.Slice(pos);
                // path_char_count(2)
                int pathByteCount = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(entryBase)) * 2;
                // The path length is stored in UTF-16 characters. For example, a newer-layout
                // entry with 10 characters has 20 path bytes and 128 + 2 + 20 + 4 = 154 bytes in
                // total, so the next entry starts 154 bytes later.
                int entryTotalSize = entryBase + 2 + pathByteCount + trailerSize;
                // 防止 pathLen 过大导致越界
                if (entryTotalSize > entry.Length)
                    break;
                // 路径
                string path = Encoding.Unicode.GetString(entry.Slice(entryBase + 2, pathByteCount));
                // LastAccessedTime
                long fileTime = BinaryPrimitives.ReadInt64LittleEndian(entry.Slice(LastAccessTimeOffset));
                results.Add(new JumpListEntry(path, DateTimeFrom(fileTime)));
                pos += entryTotalSize;
            }

            // Entries keep their on-disk order; a truncated final entry stops parsing, and the
            // entries before it are still returned.
            return results.ToArray();
        }

        // ---- FILETIME → DateTime 转换 ----

        private static DateTime DateTimeFrom(long fileTime)
        {
            // 过滤非法值，防止 DateTime.FromFileTimeUtc 抛出异常
            return fileTime < 0 || fileTime > MaxValidFileTime
                ? DateTime.MinValue
                : DateTime.FromFileTimeUtc(fileTime);
        }
    }
}
