/*
 * Thrown by the device manager when a native USB step fails.
 */
namespace USB.Core;

[Serializable]
public class UsbException : Exception
{
    public UsbException(string message) : base(message) { }
}
