/*
 * Plain holder pairing an IrDescriptor with a position and a DeviceFlashRange.
 */
using USB.Core.Devices;

namespace LAIR.Core.IR
{
    public class DeviceIR
    {
        public int Position;
        public IrDescriptor Ir;
        public DeviceFlashRange FlashRange;
        
        public DeviceIR()
        {
        }
    }
}
