/*
 * Holds the enums and event arguments the RF driver hands out, and the mapping between an address
 * byte and a device type: ByteToDeviceType reads the top two bits, and DeviceTypeAndIDtoByte sets
 * them over the id's low six bits.
 */
using System;

namespace PeTitan.Hardware.Drivers
{
    public enum RFDeviceType { Master, RemoteController, RemoteControllerComplete, AirPressureMeter, Unknown }

    /// <summary>
    /// The driver casts a received button byte straight to this enum, so the order fixes the codes:
    /// NotPressed is 0 and Power is 8.
    /// </summary>
    public enum RFButton { NotPressed, Up, Down, Left, Right, OK, Cancel, Enter, Power }

    public enum RFLcdColor { White, Black }

    public enum RFLcdAlign { Left, Center, Right }

    public enum RFLcdFont { Font1_4x6, Font2_5x8, Font3_8x8, Font4_lcd1602, Font5_lcd1602_8, Font6_lcd1602_10, Font7_8x12 }

    public class TestEventArgs : EventArgs
    {
        public string Message { get; private set; }

        public TestEventArgs(string message)
        {
            Message = message;
        }
    }

    public class ButtonPressedEventArgs : EventArgs
    {
        public RFButton ButtonPressed { get; private set; }

        public ButtonPressedEventArgs(RFButton button)
        {
            ButtonPressed = button;
        }
    }

    /// <summary>
    /// A device's address byte is its serial number and tells its type:
    /// 0 the master, 1-63 remote controller, 64-127 remote controller with display,
    /// 128-191 air pressure meter, 192-255 unknown.
    /// </summary>
    public static class RFUtil
    {
        public static RFDeviceType ByteToDeviceType(byte address)
        {
            // Tested first because 0 >> 6 is 0, which the switch would otherwise take as a remote
            // controller.
            if (address == 0)
                return RFDeviceType.Master;
            // For example, 133 (0x85) >> 6 is 2, an air pressure meter, and 200 >> 6 is 3,
            // unknown.
            switch (address >> 6)
            {
                case 0:
                    return RFDeviceType.RemoteController;
                case 1:
                    return RFDeviceType.RemoteControllerComplete;
                case 2:
                    return RFDeviceType.AirPressureMeter;
                default:
                    return RFDeviceType.Unknown;
            }
        }

        /// <summary>The ID the windows keep for a device is its whole address byte, the one the device lists hold.</summary>
        public static byte ByteToID(byte address)
        {
            return address;
        }

        public static byte DeviceTypeAndIDtoByte(RFDeviceType type, byte id)
        {
            switch (type)
            {
                case RFDeviceType.Master:
                    return 0;
                case RFDeviceType.RemoteController:
                    // The mask keeps six bits, so ids above 63 wrap: id 70 gives 70 & 0x3F = 6.
                    return (byte)(id & 0x3F);
                case RFDeviceType.RemoteControllerComplete:
                    return (byte)(0x40 | (id & 0x3F));
                case RFDeviceType.AirPressureMeter:
                    return (byte)(0x80 | (id & 0x3F));
                default:
                    // Unknown and any other value land here, giving addresses 192-255.
                    return (byte)(0xC0 | (id & 0x3F));
            }
        }
    }
}
