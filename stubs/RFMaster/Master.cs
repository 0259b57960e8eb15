/*
 * A stand-in for the RF master receiver and the devices paired with it, for running radiosTeszt and
 * testing PeTitan.Hardware.Drivers without the hardware. It opens a serial port and answers the
 * driver's frames (described at the top of RFDriver.cs, whose frame code it copies) as the master
 * and each installed device would. What it reports follows from its arguments and its input lines.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace RFMaster
{
    public class Master
    {
        const byte StartByte = 0xA5;
        const byte CmdDevices = 0x01, CmdVersion = 0x02, CmdButton = 0x03, CmdAck = 0x06, CmdRefused = 0x15;
        static readonly string[] Buttons = { "NotPressed", "Up", "Down", "Left", "Right", "OK", "Cancel", "Enter", "Power" };
        public const string Usage = "usage: button ADDRESS NAME | offline ADDRESS | online ADDRESS";

        readonly SerialPort port;
        readonly List<byte> installed;
        readonly HashSet<byte> offline = new HashSet<byte>();
        readonly List<byte> received = new List<byte>();
        readonly Action<string> print;
        volatile bool running;
        Thread thread;

        public Master(string portName, IEnumerable<byte> devices, Action<string> print)
        {
            port = new SerialPort(portName, 115200);
            installed = devices.ToList();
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
                    Handle(frame[1], frame[2], frame[3], frame.Skip(5).Take(frame[4]).ToArray());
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
                    int version = 100 + address;
                    Write(address, CmdVersion, id, (byte)version, (byte)(version >> 8));
                    break;
                default:
                    Write(address, CmdRefused, id, 2);
                    return;
            }
            Write(address, CmdAck, id);
        }

        static string Describe(byte command, byte[] data)
        {
            switch (command)
            {
                case CmdDevices:
                    return "devices?";
                case CmdVersion:
                    return "version?";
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
