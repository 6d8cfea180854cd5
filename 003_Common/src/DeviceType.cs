/*
 * Platform codes grouped in tens, with aliases such as Computer sharing AD's value 0, and None as
 * -1.
 */
namespace Common
{
    public enum DeviceType
    {
        AD = 0,
        Windows = 1,
        WindowsPhone = 2,
        WindowsServer = 3,

        MacOS = 11,
        iOS = 12,
        Android = 21,
        Linux = 31,

        None = -1,
        Computer = AD,
        NotInAdComputer = Windows,
        MacBook = MacOS,
        iPhone = iOS,
        Ubuntu = Linux
    }
}
