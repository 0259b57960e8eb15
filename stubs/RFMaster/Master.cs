/*
 * A stand-in for the RF master receiver and the devices paired with it, for running radiosTeszt and
 * testing PeTitan.Hardware.Drivers without the hardware. It opens a serial port and answers the
 * driver's frames (described at the top of RFDriver.cs, whose frame code it copies) as the master
 * and each installed device would. What it reports follows from its arguments and its input lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace RFMaster
{
    public class Master
    {
        const byte StartByte = 0xA5;
        const byte CmdDevices = 0x01, CmdVersion = 0x02, CmdButton = 0x03, CmdAck = 0x06, CmdRefused = 0x15;
        const byte CmdMeasure = 0x10, CmdStop = 0x11, CmdMultiply = 0x12, CmdReading = 0x13;
        const byte CmdLcdRefresh = 0x20, CmdLcdTextBar = 0x27, CmdProgStart = 0x30, CmdProgData = 0x31, CmdProgEnd = 0x32;
        static readonly string[] Colours = { "white", "black" }, Aligns = { "left", "center", "right" };
        static readonly string[] Buttons = { "NotPressed", "Up", "Down", "Left", "Right", "OK", "Cancel", "Enter", "Power" };
        public const string Usage = "usage: button ADDRESS NAME | offline ADDRESS | online ADDRESS | raw ADDRESS VALUE";

        class Device
        {
            public int Raw = 1000, Zero;
            public float Multiplier = 1;
            public Timer Timer;
            public MemoryStream Image = new MemoryStream();
            public int Length;
        }

        readonly SerialPort port;
        readonly List<byte> installed;
        readonly HashSet<byte> offline = new HashSet<byte>();
        readonly Dictionary<byte, Device> devices = new Dictionary<byte, Device>();
        readonly List<byte> received = new List<byte>();
        readonly Action<string> print;
        volatile bool running;
        Thread thread;

        public Master(string portName, IEnumerable<byte> devices, Action<string> print)
        {
            port = new SerialPort(portName, 115200);
            installed = devices.ToList();
            foreach (byte address in installed.Append((byte)0))
                this.devices[address] = new Device();
            this.print = print;
        }

        public void Start()
        {
            port.Open();
            running = true;
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            thread.Join();
            lock (devices)
                foreach (Device device in devices.Values)
                    device.Timer?.Dispose();
            port.Close();
        }

        bool Online(byte address)
        {
            lock (offline)
                return address == 0 || installed.Contains(address) && !offline.Contains(address);
        }

        /// <summary>One line of standard input.</summary>
        public void Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte address = 0;
            if (words.Length < 2 || !byte.TryParse(words[1], out address) || !installed.Contains(address))
                print(Usage);
            else if (words[0] == "offline" && words.Length == 2)
                lock (offline)
                    offline.Add(address);
            else if (words[0] == "online" && words.Length == 2)
                lock (offline)
                    offline.Remove(address);
            else if (words[0] == "raw" && words.Length == 3 && int.TryParse(words[2], out int raw))
                lock (devices)
                    devices[address].Raw = raw;
            else if (words[0] == "button" && words.Length == 3 && Array.IndexOf(Buttons, words[2]) >= 0 && Online(address))
                Write(address, CmdButton, 0, (byte)Array.IndexOf(Buttons, words[2]));
            else
                print(Usage);
        }

        void Run()
        {
            while (running)
            {
                int count = port.BytesToRead;
                if (count == 0)
                {
                    Thread.Sleep(2);
                    continue;
                }
                byte[] bytes = new byte[count];
                count = port.Read(bytes, 0, count);
                received.AddRange(bytes.Take(count));
                while (received.Count > 0)
                {
                    if (received[0] != StartByte)
                    {
                        received.RemoveAt(0);
                        continue;
                    }
                    if (received.Count < 6 || received.Count < received[4] + 6)
                        break;
                    int length = received[4] + 6;
                    byte checksum = 0;
                    for (int i = 1; i < length; i++)
                        checksum ^= received[i];
                    if (checksum != 0)
                    {
                        received.RemoveAt(0);
                        continue;
                    }
                    byte[] frame = received.Take(length).ToArray();
                    received.RemoveRange(0, length);
                    try
                    {
                        Handle(frame[1], frame[2], frame[3], frame.Skip(5).Take(frame[4]).ToArray());
                    }
                    catch (Exception)
                    {
                        print(frame[1] + " command " + frame[2] + ": too few parameters");
                        Write(frame[1], CmdRefused, frame[3], 2);
                    }
                }
            }
        }

        void Handle(byte address, byte command, byte id, byte[] data)
        {
            print(address + " " + Describe(command, data));
            if (!Online(address))
            {
                Write(address, CmdRefused, id, 1);
                return;
            }
            switch (command)
            {
                case CmdDevices:
                    if (address != 0)
                        goto default;
                    lock (offline)
                        Write(0, CmdDevices, id, installed.SelectMany(a => new[] { a, (byte)(offline.Contains(a) ? 0 : 1) }).ToArray());
                    break;
                case CmdVersion:
                    // The version is 100 plus the address, so address 65 answers 165 as bytes 165,
                    // 0; the described device answers with its own software version.
                    int version = 100 + address;
                    Write(address, CmdVersion, id, (byte)version, (byte)(version >> 8));
                    break;
                case CmdMeasure:
                case CmdStop:
                case CmdMultiply:
                    if (address == 0 || address >= 192)
                        goto default;
                    Measure(address, command, data);
                    break;
                // Display commands to addresses 64-127 are only acknowledged here: nothing is
                // drawn or kept, while the described display draws into its memory.
                case byte lcd when lcd >= CmdLcdRefresh && lcd <= CmdLcdTextBar:
                    if (address >> 6 != 1)
                        goto default;
                    break;
                case CmdProgStart:
                case CmdProgData:
                case CmdProgEnd:
                    Program(address, command, id, data);
                    break;
                default:
                    Write(address, CmdRefused, id, 2);
                    return;
            }
            Write(address, CmdAck, id);
        }

        void Measure(byte address, byte command, byte[] data)
        {
            lock (devices)
            {
                Device device = devices[address];
                if (command == CmdMultiply)
                {
                    device.Multiplier = BitConverter.ToSingle(data, 0);
                    return;
                }
                device.Timer?.Dispose();
                device.Timer = null;
                if (command == CmdMeasure)
                {
                    device.Zero = device.Raw;
                    int period = data[0] | data[1] << 8;
                    device.Timer = new Timer(_ => Reading(address), null, period, period);
                }
            }
        }

        void Program(byte address, byte command, byte id, byte[] data)
        {
            Device device = devices[address];
            int number = BitConverter.ToInt32(data, 0);
            if (command == CmdProgStart)
            {
                device.Image = new MemoryStream();
                device.Length = number;
            }
            else if (command == CmdProgData)
            {
                device.Image.Position = number;
                device.Image.Write(data, 4, data.Length - 4);
            }
            else
            {
                byte[] image = device.Image.ToArray();
                int sum = image.Sum(b => b);
                bool match = image.Length == device.Length && sum == number;
                print(address + " programmed: " + image.Length + " bytes, checksum " + sum + (match ? ", length and checksum match" : ", length or checksum does not match"));
                Write(address, CmdProgEnd, id, (byte)(match ? 1 : 0));
            }
        }

        void Reading(byte address)
        {
            lock (devices)
            {
                Device device = devices[address];
                if (!Online(address))
                {
                    device.Timer?.Dispose();
                    device.Timer = null;
                }
                else if (device.Timer != null && running)
                    Write(address, CmdReading, 0, BitConverter.GetBytes(device.Raw).Concat(BitConverter.GetBytes(device.Zero)).Concat(BitConverter.GetBytes(device.Multiplier)).ToArray());
            }
        }

        static string Describe(byte command, byte[] data)
        {
            switch (command)
            {
                case CmdDevices:
                    return "devices?";
                case CmdVersion:
                    return "version?";
                case CmdMeasure:
                    return "measure every " + (data[0] | data[1] << 8) + " ms";
                case CmdStop:
                    return "measure stop";
                case CmdMultiply:
                    return "multiplier " + BitConverter.ToSingle(data, 0);
                case CmdProgStart:
                    return "program " + BitConverter.ToInt32(data, 0) + " bytes";
                case CmdProgData:
                    return "program data at " + BitConverter.ToInt32(data, 0) + ", " + (data.Length - 4) + " bytes";
                case CmdProgEnd:
                    return "program end, checksum " + BitConverter.ToInt32(data, 0);
                case byte lcd when lcd >= CmdLcdRefresh && lcd <= CmdLcdTextBar:
                    string text = Encoding.ASCII.GetString(data.Skip(lcd == CmdLcdTextBar ? 5 : 3).ToArray());
                    switch (lcd - CmdLcdRefresh)
                    {
                        case 2:
                            return "pixel " + data[0] + "," + data[1] + " " + Colours[data[2]];
                        case 3:
                            return "line " + data[0] + "," + data[1] + "-" + data[2] + "," + data[3] + " " + Colours[data[4]] + (data[5] == 1 ? " refresh" : "");
                        case 4:
                            return "bar " + data[0] + "," + data[1] + "-" + data[2] + "," + data[3] + " " + Colours[data[4]] + " " + Colours[data[5]];
                        case 5:
                            return "rectangle " + data[0] + "," + data[1] + "-" + data[2] + "," + data[3] + " " + Colours[data[4]];
                        case 6:
                            return "text " + data[0] + "," + data[1] + " font " + data[2] + " \"" + text + "\"";
                        case 7:
                            return "textbar " + data[0] + "," + data[1] + "-" + data[2] + " font " + data[3] + " " + Aligns[data[4]] + " \"" + text + "\"";
                        default:
                            return lcd == CmdLcdRefresh ? "refresh" : "clear";
                    }
                default:
                    return "command " + command + " " + string.Join(" ", data);
            }
        }

        void Write(byte address, byte command, byte id, params byte[] data)
        {
            byte[] frame = new byte[data.Length + 6];
            frame[0] = StartByte;
            frame[1] = address;
            frame[2] = command;
            frame[3] = id;
            frame[4] = (byte)data.Length;
            data.CopyTo(frame, 5);
            for (int i = 1; i < frame.Length - 1; i++)
                frame[frame.Length - 1] ^= frame[i];
            lock (port)
                port.Write(frame, 0, frame.Length);
        }
    }
}
