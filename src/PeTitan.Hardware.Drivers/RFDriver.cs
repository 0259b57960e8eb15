/*
 * RFDriver: the driver of the RF master receiver on a serial port (115200 baud, 8N1), and of the
 * devices paired with it. The master relays every packet to the device it is addressed to.
 *
 * Frame, both ways:
 *   0xA5, address, command, packet id, length, payload (length bytes), checksum
 *   checksum: the XOR of address, command, packet id, length and the payload.
 *   To the master the address is the receiver (0: the master itself); from the master it is the
 *   device that sends (0: the master), and for an acknowledgement or refusal the packet's receiver.
 *   Numbers of more than one byte are little-endian.
 *
 * Commands, driver -> master or device (each answered by the master with 0x06 or 0x15):
 *   0x01 Devices   to 0; answer 0x01: address, on line (0/1) for each installed device
 *   0x02 Version   answer 0x02: software version (2 bytes)
 *   0x10 Measure   to a remote controller or air pressure meter: the period in ms (2 bytes); it sends
 *                  0x13 every period, zero being its raw value when the measurement started
 *   0x11 Stop      ends the measurement
 *   0x12 Multiply  the multiplier (float, 4 bytes), kept in the device and sent in its readings
 *   To the remote controller with a display (colour: RFLcdColor, font: RFLcdFont, align: RFLcdAlign,
 *   text: ASCII); the display draws into its memory, and shows it on 0x20 or a line with refresh 1:
 *   0x20 LcdRefresh
 *   0x21 LcdClear
 *   0x22 LcdPixel      x, y, colour
 *   0x23 LcdLine       x1, y1, x2, y2, colour, refresh (0/1)
 *   0x24 LcdBar        x1, y1, x2, y2, colour1, colour2
 *   0x25 LcdRectangle  x1, y1, x2, y2, colour
 *   0x26 LcdText       x, y, font, text
 *   0x27 LcdTextBar    x1, y1, x2, font, align, text
 *   Programming, to any device (the file's bytes as they are; the device's boot loader reads them):
 *   0x30 ProgStart     length (4 bytes)
 *   0x31 ProgData      offset (4 bytes), up to 64 bytes of the file
 *   0x32 ProgEnd       checksum (4 bytes: the sum of the file's bytes); answer 0x32: 1 length and
 *                      checksum match, 0 they do not
 * Master -> driver:
 *   0x06 Ack       the packet with that packet id reached its receiver
 *   0x15 Refused   the packet with that packet id is refused: 1 device off line, 2 unknown command
 *   0x03 Button    from a remote controller, packet id 0: the RFButton pressed
 *   0x13 Reading   packet id 0: raw value (4 bytes), zero (4 bytes), multiplier (float, 4 bytes)
 * Every other answer carries the packet id of the packet it answers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace PeTitan.Hardware.Drivers
{
    public class RFDriver
    {
        const byte StartByte = 0xA5;
        const byte CmdDevices = 0x01, CmdVersion = 0x02, CmdButton = 0x03, CmdAck = 0x06, CmdRefused = 0x15;
        const byte CmdMeasure = 0x10, CmdStop = 0x11, CmdMultiply = 0x12, CmdReading = 0x13;
        const byte CmdLcdRefresh = 0x20, CmdLcdClear = 0x21, CmdLcdPixel = 0x22, CmdLcdLine = 0x23, CmdLcdBar = 0x24, CmdLcdRectangle = 0x25, CmdLcdText = 0x26, CmdLcdTextBar = 0x27;
        const byte CmdProgStart = 0x30, CmdProgData = 0x31, CmdProgEnd = 0x32;
        const int AnswerTimeout = 300, Tries = 3, PollInterval = 250, SearchTimeout = 1000;

        class Packet
        {
            public byte Address, Command, ID;
            public byte[] Data;
        }

        readonly object sync = new object();
        readonly Queue<Packet> queue = new Queue<Packet>();
        readonly HashSet<byte> rawIDs = new HashSet<byte>();
        readonly List<byte> received = new List<byte>();
        readonly ConcurrentDictionary<byte, int> versions = new ConcurrentDictionary<byte, int>();
        readonly Queue<int> readings = new Queue<int>();
        volatile byte pedalDevice, airDevice;
        Packet current;
        int sentAt, tries, lastPoll;
        byte lastPacketID;
        SerialPort port;
        Thread thread;
        volatile bool running;
        volatile bool masterPresent;

        public event EventHandler<TestEventArgs> TestEvent;
        public event EventHandler<ButtonPressedEventArgs> ButtonPressed;

        /// <summary>The port of the master, or null to find it among all ports.</summary>
        public string ManualComPort { get; set; }

        public bool MasterPresent { get { return masterPresent; } }

        // Published lists: a list once handed out is never changed, a new one replaces it.
        public List<byte> InstalledDevices { get; private set; } = new List<byte>();
        public List<byte> RemoteControllers { get; private set; } = new List<byte>();
        public List<byte> AirPressureMeters { get; private set; } = new List<byte>();
        public List<byte> UnknownDevices { get; private set; } = new List<byte>();

        public void Enable()
        {
            lock (sync)
            {
                if (running)
                    return;
                running = true;
                thread = new Thread(Run) { IsBackground = true, Name = "RFDriver" };
                thread.Start();
            }
        }

        public void Disable()
        {
            Thread t;
            lock (sync)
            {
                running = false;
                t = thread;
                thread = null;
            }
            if (t != null && t != Thread.CurrentThread)
                t.Join();
        }

        /// <summary>The measuring period in ms, sent with the start of a measurement.</summary>
        public uint MeasureFrequencySetting { get; set; } = 100;

        /// <summary>The readings received in the last second.</summary>
        public uint MeasureFrequency
        {
            get
            {
                lock (readings)
                {
                    while (readings.Count > 0 && Environment.TickCount - readings.Peek() > 1000)
                        readings.Dequeue();
                    return (uint)readings.Count;
                }
            }
        }

        public bool IsPedalPowerEnabled { get { return pedalDevice != 0; } }
        public int PedalPowerRaw { get; private set; }
        public int PedalPowerOffset { get; private set; }
        public float PedalPowerMultiplier { get; private set; } = 1;
        /// <summary>In newtons.</summary>
        public double PedalPower { get { return (PedalPowerRaw - PedalPowerOffset) * PedalPowerMultiplier; } }

        public bool IsAirPressureEnabled { get { return airDevice != 0; } }
        public int AirPressureRaw { get; private set; }
        public int AirPressureOffset { get; private set; }
        public float AirPressureMultiplier { get; private set; } = 1;
        /// <summary>In bar.</summary>
        public double AirPressure { get { return (AirPressureRaw - AirPressureOffset) / 100.0 * AirPressureMultiplier; } }

        /// <summary>The first of RemoteControllers measures.</summary>
        public void EnablePedalPower()
        {
            pedalDevice = StartMeasure(RemoteControllers, "remote controller");
        }

        public void DisablePedalPower()
        {
            if (pedalDevice != 0)
                Send(pedalDevice, CmdStop);
            pedalDevice = 0;
        }

        /// <summary>The first of AirPressureMeters measures.</summary>
        public void EnableAirPressure()
        {
            airDevice = StartMeasure(AirPressureMeters, "air pressure meter");
        }

        public void DisableAirPressure()
        {
            if (airDevice != 0)
                Send(airDevice, CmdStop);
            airDevice = 0;
        }

        /// <summary>Stops the measurement running and starts one on the first device of the list: its address, or 0 where none is on line.</summary>
        byte StartMeasure(List<byte> devices, string what)
        {
            byte device = First(devices, what);
            if (device != 0)
            {
                DisablePedalPower();
                DisableAirPressure();
                Send(device, CmdMeasure, new[] { (byte)MeasureFrequencySetting, (byte)(MeasureFrequencySetting >> 8) });
            }
            return device;
        }

        public void SetPedalPowerMultiplier(float multiplier)
        {
            byte device = First(RemoteControllers, "remote controller");
            if (device != 0)
                Send(device, CmdMultiply, BitConverter.GetBytes(multiplier));
        }

        public void SetAirPressureMultiplier(float multiplier, byte address)
        {
            Send(address, CmdMultiply, BitConverter.GetBytes(multiplier));
        }

        public void LcdRefresh()
        {
            Lcd(CmdLcdRefresh);
        }

        public void LcdClear()
        {
            Lcd(CmdLcdClear);
        }

        public void LcdPixel(byte x, byte y, RFLcdColor color)
        {
            Lcd(CmdLcdPixel, x, y, (byte)color);
        }

        public void LcdLine(byte x1, byte y1, byte x2, byte y2, RFLcdColor color, bool refresh = false)
        {
            Lcd(CmdLcdLine, x1, y1, x2, y2, (byte)color, (byte)(refresh ? 1 : 0));
        }

        public void LcdBar(byte x1, byte y1, byte x2, byte y2, RFLcdColor color1, RFLcdColor color2)
        {
            Lcd(CmdLcdBar, x1, y1, x2, y2, (byte)color1, (byte)color2);
        }

        public void LcdRectangle(byte x1, byte y1, byte x2, byte y2, RFLcdColor color)
        {
            Lcd(CmdLcdRectangle, x1, y1, x2, y2, (byte)color);
        }

        public void LcdText(byte x, byte y, RFLcdFont font, string text)
        {
            Lcd(CmdLcdText, new[] { x, y, (byte)font }.Concat(Encoding.ASCII.GetBytes(text)).ToArray());
        }

        public void LcdTextBar(byte x1, byte y1, byte x2, RFLcdFont font, RFLcdAlign align, string text)
        {
            Lcd(CmdLcdTextBar, new[] { x1, y1, x2, (byte)font, (byte)align }.Concat(Encoding.ASCII.GetBytes(text)).ToArray());
        }

        /// <summary>To the first remote controller with a display.</summary>
        void Lcd(byte command, params byte[] data)
        {
            byte device = First(RemoteControllers.Where(a => RFUtil.ByteToDeviceType(a) == RFDeviceType.RemoteControllerComplete).ToList(), "remote controller with display");
            if (device != 0)
                Send(device, command, data);
        }

        /// <summary>Queues the file for the device; its verdict goes to the log.</summary>
        public void Programming(RFDeviceType type, byte id, byte[] data)
        {
            byte address = RFUtil.DeviceTypeAndIDtoByte(type, id);
            if (data.Length == 0)
            {
                OnTest("Programming " + address + ": the file is empty");
                return;
            }
            Send(address, CmdProgStart, BitConverter.GetBytes(data.Length));
            for (int offset = 0; offset < data.Length; offset += 64)
            {
                byte[] packet = new byte[Math.Min(64, data.Length - offset) + 4];
                BitConverter.GetBytes(offset).CopyTo(packet, 0);
                Array.Copy(data, offset, packet, 4, packet.Length - 4);
                Send(address, CmdProgData, packet);
            }
            Send(address, CmdProgEnd, BitConverter.GetBytes(data.Sum(b => b)));
        }

        /// <summary>The first device of the list, or 0 (logged) where the list is empty.</summary>
        byte First(List<byte> devices, string what)
        {
            if (devices.Count > 0)
                return devices[0];
            OnTest("No " + what + " on line");
            return 0;
        }

        public int GetSoftwareVersion(byte address)
        {
            int version;
            return versions.TryGetValue(address, out version) ? version : 0;
        }

        public int GetWaitingPackets(byte address)
        {
            lock (sync)
                return queue.Count(p => p.Address == address) + (current != null && current.Address == address ? 1 : 0);
        }

        public string TestSend(string receiver, string command, string parameters)
        {
            byte address, cmd;
            if (!byte.TryParse(receiver.Trim(), out address))
                return "Receiver is not a number 0-255: " + receiver;
            if (!byte.TryParse(command.Trim(), out cmd))
                return "Command is not a number 0-255: " + command;
            string[] fields = parameters.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] data = new byte[fields.Length];
            for (int i = 0; i < fields.Length; i++)
                if (!byte.TryParse(fields[i], out data[i]))
                    return "Params: " + fields[i] + " is not a number 0-255";
            if (!MasterPresent)
                return "Master not present";
            return "PacketID: " + Send(address, cmd, data, true);
        }

        byte Send(byte address, byte command, byte[] data = null, bool raw = false)
        {
            lock (sync)
            {
                Packet packet = new Packet { Address = address, Command = command, ID = ++lastPacketID, Data = data ?? new byte[0] };
                if (raw)
                    rawIDs.Add(packet.ID);
                else
                    rawIDs.Remove(packet.ID);
                queue.Enqueue(packet);
                return packet.ID;
            }
        }

        void Run()
        {
            while (running)
            {
                string[] names = ManualComPort != null ? new[] { ManualComPort } : SerialPort.GetPortNames();
                foreach (string name in names)
                {
                    if (running && Open(name))
                    {
                        try
                        {
                            while (running && MasterPresent)
                                Step();
                        }
                        catch (Exception ex)
                        {
                            OnTest("Error: " + ex.Message);
                        }
                        break;
                    }
                }
                Close();
                if (running && !MasterPresent)
                    Thread.Sleep(500);
            }
        }

        bool Open(string name)
        {
            try
            {
                port = new SerialPort(name, 115200);
                port.Open();
                OnTest("Port " + name + " opened");
                lastPoll = Environment.TickCount - PollInterval;
                int start = Environment.TickCount;
                while (running && port != null && !MasterPresent && Environment.TickCount - start < SearchTimeout)
                    Step();
                if (MasterPresent)
                {
                    OnTest("Master found on " + name);
                    Send(0, CmdVersion);
                    return true;
                }
            }
            catch (Exception ex)
            {
                OnTest("Error on " + name + ": " + ex.Message);
            }
            Close();
            return false;
        }

        void Close()
        {
            if (port != null)
                port.Close();
            port = null;
            lock (sync)
            {
                queue.Clear();
                current = null;
                received.Clear();
            }
            pedalDevice = airDevice = 0;
            Publish(new List<byte>(), new List<byte>());
            masterPresent = false;
        }

        void Step()
        {
            int count = port.BytesToRead;
            if (count > 0)
            {
                byte[] bytes = new byte[count];
                count = port.Read(bytes, 0, count);
                received.AddRange(bytes.Take(count));
                Parse();
            }
            int now = Environment.TickCount;
            lock (sync)
            {
                if (now - lastPoll >= PollInterval && !(current != null && current.Command == CmdDevices) && !queue.Any(p => p.Command == CmdDevices))
                {
                    lastPoll = now;
                    Send(0, CmdDevices);
                }
                if (current != null && now - sentAt > AnswerTimeout)
                {
                    if (tries < Tries)
                        Write(current);
                    else
                    {
                        OnTest("Packet " + current.ID + " to " + current.Address + " dropped: no answer");
                        if (MasterPresent)
                            OnTest("Master lost");
                        Close();
                    }
                }
                if (current == null && queue.Count > 0)
                {
                    current = queue.Dequeue();
                    tries = 0;
                    Write(current);
                }
            }
            if (count == 0)
                Thread.Sleep(2);
        }

        void Write(Packet packet)
        {
            byte[] frame = new byte[packet.Data.Length + 6];
            frame[0] = StartByte;
            frame[1] = packet.Address;
            frame[2] = packet.Command;
            frame[3] = packet.ID;
            frame[4] = (byte)packet.Data.Length;
            packet.Data.CopyTo(frame, 5);
            for (int i = 1; i < frame.Length - 1; i++)
                frame[frame.Length - 1] ^= frame[i];
            port.Write(frame, 0, frame.Length);
            sentAt = Environment.TickCount;
            tries++;
        }

        void Parse()
        {
            while (received.Count > 0)
            {
                if (received[0] != StartByte)
                {
                    received.RemoveAt(0);
                    continue;
                }
                if (received.Count < 6 || received.Count < received[4] + 6)
                    return;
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

        void Handle(byte address, byte command, byte id, byte[] data)
        {
            masterPresent = true;
            lock (sync)
            {
                if (rawIDs.Contains(id) && command != CmdButton)
                    OnTest("Answer from " + address + " to PacketID " + id + ": command " + command + ", params: " + string.Join(" ", data));
                if ((command == CmdAck || command == CmdRefused) && current != null && current.ID == id)
                {
                    if (command == CmdRefused)
                        OnTest("Packet " + id + " to " + address + " refused: " + (data.Length > 0 && data[0] == 1 ? "device off line" : "unknown command"));
                    current = null;
                }
            }
            switch (command)
            {
                case CmdDevices:
                    Devices(data);
                    break;
                case CmdVersion:
                    versions[address] = data[0] | data[1] << 8;
                    break;
                case CmdButton:
                    ButtonPressed?.Invoke(this, new ButtonPressedEventArgs((RFButton)data[0]));
                    break;
                case CmdProgEnd:
                    OnTest("Programming " + address + ": " + (data[0] == 1 ? "length and checksum match" : "length or checksum does not match"));
                    break;
                case CmdReading:
                    if (address == pedalDevice)
                    {
                        PedalPowerRaw = BitConverter.ToInt32(data, 0);
                        PedalPowerOffset = BitConverter.ToInt32(data, 4);
                        PedalPowerMultiplier = BitConverter.ToSingle(data, 8);
                    }
                    else if (address == airDevice)
                    {
                        AirPressureRaw = BitConverter.ToInt32(data, 0);
                        AirPressureOffset = BitConverter.ToInt32(data, 4);
                        AirPressureMultiplier = BitConverter.ToSingle(data, 8);
                    }
                    else
                        break;
                    lock (readings)
                        readings.Enqueue(Environment.TickCount);
                    break;
            }
        }

        void Devices(byte[] data)
        {
            List<byte> installed = new List<byte>(), online = new List<byte>();
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                installed.Add(data[i]);
                if (data[i + 1] != 0)
                    online.Add(data[i]);
            }
            if (!online.Contains(pedalDevice))
                pedalDevice = 0;
            if (!online.Contains(airDevice))
                airDevice = 0;
            foreach (byte address in online)
                if (!RemoteControllers.Contains(address) && !AirPressureMeters.Contains(address) && !UnknownDevices.Contains(address))
                    Send(address, CmdVersion);
            Publish(installed, online);
        }

        void Publish(List<byte> installed, List<byte> online)
        {
            InstalledDevices = installed;
            RemoteControllers = online.Where(a => RFUtil.ByteToDeviceType(a) == RFDeviceType.RemoteController || RFUtil.ByteToDeviceType(a) == RFDeviceType.RemoteControllerComplete).ToList();
            AirPressureMeters = online.Where(a => RFUtil.ByteToDeviceType(a) == RFDeviceType.AirPressureMeter).ToList();
            UnknownDevices = online.Where(a => RFUtil.ByteToDeviceType(a) == RFDeviceType.Unknown).ToList();
        }

        void OnTest(string message)
        {
            TestEvent?.Invoke(this, new TestEventArgs(message));
        }
    }
}
