using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App
{
    /// <summary>
    /// Читает SMBIOS Type 1 UUID через kernel32!GetSystemFirmwareTable('RSMB').
    /// Возвращает UUID в виде 32 hex-символов в нижнем регистре, пустую строку если нет.
    /// </summary>
    public static class FirmwareUuidReader
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableId, IntPtr firmwareTableBuffer, uint bufferSize);

        private const uint RsmbSignature = 1381190978u;

        public static string ReadSystemUuid()
        {
            try
            {
                // With a null buffer and zero size the call returns the required size; zero means
                // the table is unavailable.
                uint needed = GetSystemFirmwareTable(RsmbSignature, 0u, IntPtr.Zero, 0);
                if (needed == 0) return "";
                IntPtr buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    uint got = GetSystemFirmwareTable(RsmbSignature, 0u, buf, needed);
                    // A short read, or a buffer no longer than the 8-byte header, leaves no
                    // structures to walk.
                    if (got < needed || needed <= 8)
                        return "";
                    byte[] raw = new byte[needed];
                    Marshal.Copy(buf, raw, 0, (int)needed);

                    int offset = 8; // пропускаем заголовок RawSMBIOSData (8 байт)
                    while (offset + 4 <= raw.Length)
                    {
                        byte type = raw[offset];
                        byte len = raw[offset + 1];
                        // A formatted length under 4, or one running past the buffer, means the
                        // data cannot be walked further.
                        if (len < 4 || offset + len > raw.Length) break;
                        // The UUID is the 16 bytes at offset 8 of a Type 1 structure; a length of
                        // 0x19 or more keeps them inside it.
                        if (type == 0x01 && len >= 0x19)
                        {
                            StringBuilder sb = new StringBuilder();
                            // Bytes are written in table order, with no reordering of the first
                            // three fields.
                            for (int i = 0; i < 16; i++)
                                sb.Append(raw[offset + 8 + i].ToString("x2"));
                            string s = sb.ToString();
                            // All-zero and all-0xFF UUIDs are treated as absent.
                            if (s == new string('0', 32)) return "";
                            if (s == new string('f', 32)) return "";
                            return s;
                        }
                        if (type == 0x7F) break; // End-of-Structure
                        int next = offset + len;
                        // Skip the string set after the formatted area; it ends with two zero
                        // bytes.
                        while (next + 1 < raw.Length && !(raw[next] == 0 && raw[next + 1] == 0))
                            next++;
                        next += 2;
                        offset = next;
                    }
                    return "";
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            catch
            {
                return "";
            }
        }
    }
}
