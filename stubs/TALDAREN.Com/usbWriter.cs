// Stand-in for the maker's USB HID library TALDAREN.Com and for the TALDAREN ICE V8 emulator
// behind it; no USB is used. The emulator plugged in is the one whose serial number the
// environment variable TALDAREN_ICE holds (unset: none). It runs in memory, shows up as
// VID 0x1209 with PID 0x1200 in its 8051 mode and PID 0x1100 in its boot loader, and starts
// with an erased flash, so in its boot loader.
namespace TALDAREN.Com
{
    using System;

    public class usbWriter
    {
        private static Emulator emulator;
        private readonly int vid;
        private readonly int pid;
        private byte[] answer;

        public usbWriter(int vid, int pid)
        {
            this.vid = vid;
            this.pid = pid;
        }

        public bool isDeviceAttached
        {
            get { return (emulator != null) && (this.vid == Emulator.VID) && (this.pid == emulator.PID); }
        }

        public void findTargetDevice()
        {
            string setting = Environment.GetEnvironmentVariable("TALDAREN_ICE");
            if (string.IsNullOrEmpty(setting))
            {
                emulator = null;
                return;
            }
            ushort serial = ushort.Parse(setting);
            if ((emulator == null) || (emulator.Serial != serial))
            {
                emulator = new Emulator(serial);
            }
        }

        public void WRITE_Frame(byte[] frame)
        {
            this.answer = this.isDeviceAttached ? emulator.Command(frame) : null;
        }

        public int Read_Frame(ref byte[] frame)
        {
            if (this.answer == null)
            {
                return 1;
            }
            Array.Copy(this.answer, frame, this.answer.Length);
            this.answer = null;
            return 0;
        }
    }

    internal class Emulator
    {
        public const int VID = 0x1209;
        private const int PAGESIZE = 1024;
        private const int STARTPAGE = 12;
        private const uint FLASHBASE = 0x08000000;
        private readonly byte[] flash = Erased(64 * PAGESIZE);
        private byte[] page = Erased(PAGESIZE);
        private bool bootLoader = true;

        public Emulator(ushort serial)
        {
            this.Serial = serial;
        }

        public ushort Serial { get; private set; }

        public int PID
        {
            get { return this.bootLoader ? 0x1100 : 0x1200; }
        }

        // Answers a frame with the 64-byte frame that the emulator sends back, or null where it sends none.
        public byte[] Command(byte[] frame)
        {
            byte[] answer = new byte[0x40];
            answer[0] = 3;
            answer[2] = 2;
            if (frame[1] == 2)
            {
                answer[0] = 9;
                answer[2] = (byte)this.Serial;
                answer[3] = (byte)(this.Serial >> 8);
                if (!this.bootLoader)
                {
                    Array.Copy(this.flash, (STARTPAGE * PAGESIZE) + 0x800, answer, 5, 4);
                }
                return answer;
            }
            if (frame[1] == 3)
            {
                if ((frame[2] == 0x5a) && (!this.bootLoader || (frame[3] == 0xa5)))
                {
                    this.bootLoader = !this.bootLoader;
                }
                return null;
            }
            if (!this.bootLoader)
            {
                return null;
            }
            switch (frame[1])
            {
                case 10:
                    Array.Copy(Erased(PAGESIZE), 0, this.flash, frame[2] * PAGESIZE, PAGESIZE);
                    return answer;
                case 11:
                    Array.Copy(frame, 5, this.page, frame[2] + (frame[3] << 8), frame[4]);
                    return answer;
                case 12:
                    Array.Copy(this.page, 0, this.flash, frame[2] * PAGESIZE, PAGESIZE);
                    this.page = Erased(PAGESIZE);
                    return answer;
                case 13:
                    uint start = BitConverter.ToUInt32(frame, 2) - FLASHBASE;
                    if (this.GetCRC32(start, BitConverter.ToUInt32(frame, 6)) != BitConverter.ToUInt32(frame, 10))
                    {
                        answer[1] = 1;
                    }
                    return answer;
                case 14:
                    return answer;
            }
            return null;
        }

        // The STM32 CRC unit: 32-bit little-endian words, polynomial 0x04C11DB7, start 0xFFFFFFFF.
        private uint GetCRC32(uint start, uint length)
        {
            uint crc = uint.MaxValue;
            for (uint i = 0; i < length; i += 4)
            {
                crc ^= BitConverter.ToUInt32(this.flash, (int)(start + i));
                for (int bit = 0; bit < 32; bit++)
                {
                    crc = ((crc & 0x80000000) != 0) ? ((crc << 1) ^ 0x04c11db7) : (crc << 1);
                }
            }
            return crc;
        }

        private static byte[] Erased(int length)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                bytes[i] = 0xff;
            }
            return bytes;
        }
    }
}
