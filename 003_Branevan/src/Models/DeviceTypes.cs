namespace Branevan.Models
{
    public enum DeviceState
    {
        ONLINE,
        OFFLINE,
        TRANSFERRING
    }
}
